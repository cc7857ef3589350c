using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using LedManager;
using Xunit;

// AppManager is static and the card's port 8800 is fixed: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LedTest.Tests
{
    static class Setup
    {
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static SucaiClass Item(int type, int uid, string text)
        {
            return new SucaiClass { SucaiType = type, SucaiUid = uid, SucaiColor = 1, SucaiText = text, DelayTime = 50 };
        }

        /// <summary>Page 0 of the pushed board: one item of each type.</summary>
        public static LedClass Board(string nmText)
        {
            PageClass page = new PageClass();
            page.Sucai.Add(Item(1, 7, "25.6"));
            page.Sucai.Add(Item(2, 8, nmText));
            page.Sucai.Add(Item(3, 9, "ABCDEF"));
            LedClass led = new LedClass();
            led.Page.Add(page);
            return led;
        }

        /// <summary>A socat pty pair at name0 and name1; the caller kills it.</summary>
        public static Process Socat(string name)
        {
            File.Delete(name + "0");
            File.Delete(name + "1");
            Process socat = Process.Start("socat", $"pty,raw,echo=0,link={name}0 pty,raw,echo=0,link={name}1");
            for (int i = 0; i < 100 && !(File.Exists(name + "0") && File.Exists(name + "1")); i++)
                Thread.Sleep(20);
            return socat;
        }

        public static SerialPort Open(string name)
        {
            SerialPort port = new SerialPort(name, 9600, Parity.None, 8, StopBits.One);
            port.Open();
            return port;
        }

        public static byte[] ReadFor(SerialPort port, int ms)
        {
            List<byte> got = new List<byte>();
            byte[] buf = new byte[4096];
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (port.BytesToRead > 0)
                    got.AddRange(buf[..port.Read(buf, 0, Math.Min(port.BytesToRead, buf.Length))]);
                Thread.Sleep(10);
            }
            return got.ToArray();
        }

        /// <summary>Cuts a stream into frames: FE 5C 4B 89 by the length at 4..7, the 485 ones by the length at 2..3 plus 2.</summary>
        public static List<byte[]> Frames(byte[] s)
        {
            List<byte[]> frames = new List<byte[]>();
            int i = 0;
            while (i + 8 <= s.Length)
            {
                int len = s[i + 1] == 0x5C ? BitConverter.ToInt32(s, i + 4) : (s[i + 2] << 8 | s[i + 3]) + 2;
                if (i + len > s.Length)
                    break;
                frames.Add(s[i..(i + len)]);
                i += len;
            }
            return frames;
        }

        /// <summary>Waits up to 3 s for the log to show the bytes as sent or received.</summary>
        public static bool LogShows(string kind, byte[] buf)
        {
            string hex = BitConverter.ToString(buf).Replace("-", " ");
            for (int i = 0; i < 300; i++, Thread.Sleep(10))
                if (AppManager.GetLogMsgs().Exists(l => l.Contains(kind) && l.Contains(hex)))
                    return true;
            return false;
        }

        /// <summary>Checks the XOR byte of a 485 or voice frame: bytes 1 up to the last.</summary>
        public static void AssertXor(byte[] frame)
        {
            byte x = 0;
            for (int i = 1; i < frame.Length - 1; i++)
                x ^= frame[i];
            Assert.Equal(x, frame[^1]);
        }
    }
}
