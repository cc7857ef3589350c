using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LedManager;
using Xunit;
using static LedTest.Tests.Setup;

namespace LedTest.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SettingsLoadSaveAndDefault()
        {
            // The shipped ledConfig.xml lies five directories above the test output folder.
            string shipped = Path.Combine(AppContext.BaseDirectory, "../../../../../LedTest/ledConfig.xml");
            string dir = Directory.CreateTempSubdirectory().FullName;
            string old = Directory.GetCurrentDirectory();
            // Init and Save use ledConfig.xml in the current directory, so the test moves into an
            // empty temporary one.
            Directory.SetCurrentDirectory(dir);
            try
            {
                File.Copy(shipped, "ledConfig.xml");
                AppManager.Init();
                // The first page of the shipped file holds items of types 1, 2 and 3, in that
                // order.
                Assert.Equal(new[] { 1, 2, 3 }, AppManager.led.Page[0].Sucai.Select(s => s.SucaiType));
                File.Delete("ledConfig.xml");
                AppManager.Save();
                // Saving the loaded settings writes text equal to the shipped file.
                Assert.Equal(File.ReadAllText(shipped), File.ReadAllText("ledConfig.xml"));

                File.Delete("ledConfig.xml");
                AppManager.Init();
                // Without the file, Init leaves exactly one page with no items.
                Assert.Empty(Assert.Single(AppManager.led.Page).Sucai);
            }
            finally
            {
                // The current directory belongs to the whole process, so it is put back even when
                // an assertion fails.
                Directory.SetCurrentDirectory(old);
            }
        }

        [Fact]
        public void PushOverUdpLogsAndStops()
        {
            using UdpClient card = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8800));
            card.Client.ReceiveTimeout = 2000;
            AppManager.led = Board("hello");
            AppManager.Start(0, "127.0.0.1", "-", 0);
            IPEndPoint from = null;
            // One push sends three datagrams in this order: the type 1 frame, the type 2 frame,
            // then the voice frame.
            byte[] cj = card.Receive(ref from), nm = card.Receive(ref from), voice = card.Receive(ref from);
            Assert.True(LogShows("发送", cj));
            // Bytes the card sends back are logged as received in spaced hex, even two that form
            // no frame.
            card.Send(new byte[] { 0xFE, 0x01 }, 2, from);
            Assert.True(LogShows("接收", new byte[] { 0xFE, 0x01 }));
            AppManager.Stop();

            int cmd = 0;
            Assert.True(Unbuffer.VerifyBuffer(ref cj, ref cmd) && cmd == 0x37);
            Assert.True(Unbuffer.VerifyBuffer(ref nm, ref cmd) && cmd == 0x54);
            // The voice frame has 18 bytes, with the type 3 text as ASCII at 11 to 16 and an XOR
            // byte last.
            Assert.Equal(18, voice.Length);
            Assert.Equal(2, voice[1]);
            Assert.Equal("ABCDEF", Encoding.ASCII.GetString(voice, 11, 6));
            AssertXor(voice);

            // After Stop and a short wait, anything still queued is drained. A further receive
            // must then time out, so nothing more was sent.
            Thread.Sleep(300);
            card.Client.ReceiveTimeout = 100;
            while (card.Available > 0)
                card.Receive(ref from);
            Assert.Throws<SocketException>(() => card.Receive(ref from));
        }

        /// <summary>Pushes Board(nmText) over a socat pair, answers, sees the answer logged, answers again and stops at once; gives the frames sent.</summary>
        static List<byte[]> PushOverSerial(int type, int addr, string nmText)
        {
            var socat = Socat("/tmp/ledTestPush_");
            try
            {
                using SerialPort card = Open("/tmp/ledTestPush_1");
                AppManager.led = Board(nmText);
                AppManager.Start(type, "-", "/tmp/ledTestPush_0", addr);
                // All bytes of the 400 ms after Start are cut into frames by their own length
                // fields.
                List<byte[]> frames = Frames(ReadFor(card, 400));
                card.Write(new byte[] { 0xFE, (byte)type }, 0, 2);
                Assert.True(LogShows("接收", new byte[] { 0xFE, (byte)type }));
                card.Write(new byte[] { 0xFE, (byte)type }, 0, 2);
                Thread.Sleep(10); // stop while the handler waits for the rest of this answer
                AppManager.Stop();
                Thread.Sleep(300);
                return frames;
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void PushOverRs232()
        {
            List<byte[]> frames = PushOverSerial(1, 0, "hello");
            byte[] cj = frames[0], nm = frames[1];
            int cmd = 0;
            Assert.True(Unbuffer.VerifyBuffer(ref cj, ref cmd) && cmd == 0x37);
            Assert.True(Unbuffer.VerifyBuffer(ref nm, ref cmd) && cmd == 0x54);
            // Over RS232 the voice frame is the same bytes that DataBuffer485.VoiceBuff makes for
            // address 0.
            Assert.Equal(DataBuffer485.VoiceBuff("ABCDEF", 0), frames[2]);
        }

        [Fact]
        public void PushOverRs485CutsTextIntoPackets()
        {
            // Type 2 is RS485 with address 5. A 300-character type 2 text needs two packets, which
            // come between the type 1 frame and the voice frame.
            List<byte[]> frames = PushOverSerial(2, 5, new string('x', 300));
            Assert.Equal(5, frames[0][14]);
            Assert.Equal(0x37, frames[0][5]);
            for (int p = 1; p <= 2; p++)
            {
                byte[] pack = frames[p];
                // Each packet has command 84 at 5, the address at 14, 1 and 2 at 15 and 16, and
                // its number p at 17.
                Assert.Equal(new byte[] { 84, 5, 1, 2, (byte)p }, new[] { pack[5], pack[14], pack[15], pack[16], pack[17] });
                // The CRC covers byte 1 up to the last three bytes. It sits just before the XOR
                // byte, in reverse order of what CRC16 returns.
                byte[] crc = DataBuffer485.CRC16(pack[1..^3]);
                Assert.Equal(new[] { crc[1], crc[0] }, pack[^3..^1]);
                AssertXor(pack);
            }
            Assert.Equal(5, frames[3][1]);
            AssertXor(frames[3]);
        }

        /// <summary>
        /// Builds a reply of len zero bytes with cmd at 8 and '1' at 17. Data is copied from at, so
        /// data placed at 17 overwrites the '1'.
        /// </summary>
        static byte[] Reply(byte cmd, int len, int at = 0, params byte[] data)
        {
            byte[] buf = new byte[len];
            buf[8] = cmd;
            buf[17] = (byte)'1';
            data.CopyTo(buf, at);
            return buf;
        }

        static int WaitResult()
        {
            for (int i = 0; i < 300 && AppManagerLedSet.flag_Result == 0; i++)
                Thread.Sleep(10);
            return AppManagerLedSet.flag_Result;
        }

        [Fact]
        public void SetAndReadOverUdp()
        {
            using UdpClient card = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8800));
            card.Client.ReceiveTimeout = 2000;
            IPEndPoint from = null;
            // Makes the call, takes the request off the socket, answers with reply and returns the
            // waited result.
            int Exchange(Action call, byte[] reply)
            {
                call();
                card.Receive(ref from);
                card.Send(reply, reply.Length, from);
                return WaitResult();
            }
            Action set = () => AppManagerLedSet.Set(0, "127.0.0.1", "-", 1, 1, 0, "hello", 2, 16, 1);
            Action read = () => AppManagerLedSet.Read(0, "127.0.0.1", "-");

            set();
            byte[] req = card.Receive(ref from);
            // The set request has command F5 at 8 and the call's six numbers, in order, at 29 to
            // 34. The text follows at 37.
            Assert.Equal(new byte[] { 0xF5, 1, 1, 0, 2, 16, 1 }, req[8..9].Concat(req[29..35]));
            Assert.Equal("hello", Encoding.ASCII.GetString(req, 37, 5));
            card.Send(Reply(0xF5, 20), 20, from);
            Assert.Equal(1, WaitResult());
            // A '0' at 17 gives -1, and so does a 17-byte reply that has no byte 17.
            Assert.Equal(-1, Exchange(set, Reply(0xF5, 20, 17, (byte)'0')));
            Assert.Equal(-1, Exchange(set, new byte[17]));

            byte[] fields = new byte[] { 3, 0, 1, 4, 16, 2, 0, 0, (byte)'a', (byte)'b' };
            // An 85-byte read answer carries the six settings at 27 and the voice text at 35, and
            // gives 2.
            Assert.Equal(2, Exchange(read, Reply(0xF6, 85, 27, fields)));
            Assert.Equal(new object[] { 3, 0, 1, 4, 16, 2 }, new object[] { AppManagerLedSet.show, AppManagerLedSet.voice,
                AppManagerLedSet.device, AppManagerLedSet.rs485Baudrate, AppManagerLedSet.unitHeight, AppManagerLedSet.colorOrder });
            Assert.StartsWith("ab\0", AppManagerLedSet.voiceContent);

            // A 255 and five 7s come back as 1, 1, 0, 1, 0, 0.
            Assert.Equal(2, Exchange(read, Reply(0xF6, 85, 27, 255, 7, 7, 7, 7, 7)));
            Assert.Equal(new object[] { 1, 1, 0, 1, 0, 0 }, new object[] { AppManagerLedSet.show, AppManagerLedSet.voice,
                AppManagerLedSet.device, AppManagerLedSet.rs485Baudrate, AppManagerLedSet.unitHeight, AppManagerLedSet.colorOrder });
            // A read answer of only 40 bytes gives -2.
            Assert.Equal(-2, Exchange(read, Reply(0xF6, 40)));
        }

        [Fact]
        public void SetAndReadOverSerial()
        {
            var socat = Socat("/tmp/ledTestSet_");
            try
            {
                using SerialPort card = Open("/tmp/ledTestSet_1");
                AppManagerLedSet.Set(1, "-", "/tmp/ledTestSet_0", 1, 1, 0, "hello", 2, 16, 1);
                // The first set gets no answer, and the second set still sends its request over
                // the same port name.
                Assert.Equal(0xF5, ReadFor(card, 200)[8]); // not answered
                AppManagerLedSet.Set(1, "-", "/tmp/ledTestSet_0", 1, 1, 0, "hello", 2, 16, 1);
                Assert.Equal(0xF5, ReadFor(card, 200)[8]);
                card.Write(Reply(0xF5, 20), 0, 20);
                Assert.Equal(1, WaitResult());
                Thread.Sleep(200); // the handler closes the port after it sets flag_Result

                AppManagerLedSet.Read(1, "-", "/tmp/ledTestSet_0");
                Assert.Equal(0xF6, ReadFor(card, 200)[8]);
                card.Write(Reply(0xF6, 85, 27, 3), 0, 85);
                Assert.Equal(2, WaitResult());
                Assert.Equal(3, AppManagerLedSet.show);
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void LedClassOverTcpDeliversOrDropsClient()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // With CommunicationType 1, SocketInit creates Tcpsk, which the test then connects
            // itself.
            LedClass led = new LedClass { CommunicationType = 1 };
            led.SocketInit();
            led.Tcpsk.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using TcpClient board = listener.AcceptTcpClient();
            board.ReceiveTimeout = 2000;
            led.SendData(new byte[] { 1, 2, 3 });
            byte[] got = new byte[3];
            board.GetStream().ReadExactly(got);
            Assert.Equal(new byte[] { 1, 2, 3 }, got);
            listener.Stop();

            LedClass unconnected = new LedClass { CommunicationType = 1 };
            unconnected.SocketInit();
            // SendData on a client that was never connected returns without an exception and
            // leaves Tcpsk null.
            unconnected.SendData(got);
            Assert.Null(unconnected.Tcpsk);
        }
    }
}
