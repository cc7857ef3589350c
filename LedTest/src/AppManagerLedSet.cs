/*
 * Sends one configuration write (Set) or read (Read) frame to a device over UDP or RS-232, then
 * records the reply in flag_Result and, for a read, in the static startup fields. SetBuffer and
 * ReadBuffer build the frames byte by byte; they differ in the command byte at offset 8 (0xF5 for
 * Set, 0xF6 for Read) and in the values they carry. A reply is taken either by a background thread
 * that polls the UDP socket up to 300 times or by the serial DataReceived handler, and is then
 * passed to ParseBuffer. Each call resets flag_Result to 0, so a caller that polls it sees 0 until
 * a reply has been parsed.
 */
using Common;
using LedManager;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace LedTest
{
    public class AppManagerLedSet
    {
        /// <summary>
        /// Replaced by a new LedClass on every UDP call and read by RecUdp.
        /// </summary>
        public static LedClass led;

        /// <summary>
        /// Created only on the first serial call, with that call's port name; later calls reuse it,
        /// so a different port passed later is not applied.
        /// </summary>
        static SerialPort serialPort;

        //返回结果 1：设置成功 -1：设置结果失败 -2：返回结果解析失败
        public static int flag_Result;

        /// <summary>
        /// 记录上一次的设置结果
        /// </summary>
        public static int flag_Result_Old;

        #region 开机配置属性
        /// <summary>
        /// These startup fields are filled only by ParseBuffer from a read reply.
        /// </summary>
        public static int show;
        public static int voice;
        public static int device;
        public static string voiceContent;

        /// <summary>
        /// 波特率
        /// </summary>
        public static int rs485Baudrate;

        /// <summary>
        /// 单元板高度
        /// </summary>
        public static int unitHeight;

        /// <summary>
        /// 颜色顺序
        /// </summary>
        public static int colorOrder;
        #endregion

        public static void Set(int type, string ip, string port, int show, int voice, int device, string voiceContent,int rs485Baudrate, int unitHeight, int colorOrder)
        {
            // The frame is built before flag_Result is reset and before anything is sent.
            byte[] buf = SetBuffer(show,voice,device,voiceContent, rs485Baudrate, unitHeight, colorOrder);
            flag_Result = 0;
            // Type 0 sends over UDP and type 1 over the serial port; any other value sends
            // nothing.
            switch (type)
            {
                case 0:
                    led = new LedClass();
                    led.LedIp = ip;
                    led.SocketInit();
                    led.SendData(buf);
                    // The receiver thread is started after the frame is sent and stores its parse
                    // result in flag_Result.
                    Thread thRecUdp = new Thread(() => { RecUdp(); });
                    thRecUdp.IsBackground = true;
                    thRecUdp.Start();
                    break;
                case 1:
                    if (serialPort == null)
                        serialPort = new SerialPort()
                        {
                            PortName = port,
                            BaudRate = 9600,
                            StopBits = StopBits.One,
                            DataBits = 8,
                            Parity = Parity.None
                        };
                    // The handler closes the port after each reply, so it is reopened here.
                    if (!serialPort.IsOpen)
                        serialPort.Open();
                    
                    serialPort.Write(buf, 0, buf.Length);

                    // The handler removes itself after the first reply; one left by a call that got
                    // no reply is removed here, so each call leaves exactly one subscription.
                    serialPort.DataReceived -= SerialPort_DataReceived;
                    serialPort.DataReceived += SerialPort_DataReceived;
                    break;
            }

        }

       


        /// <summary>
        /// Polls up to 300 times, 10 ms apart; only the first frame of the first non-empty batch is
        /// parsed and the thread then ends. If no reply comes, flag_Result stays 0.
        /// </summary>
        private static void RecUdp()
        {
            int recCount = 300;
            while (recCount > 0)
            {
                recCount--;
                List<byte[]> datas = led.GetData();
                foreach (var buf in datas)
                {
                    flag_Result = ParseBuffer(buf);
                    return;
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        { 
            // Waits 100 ms after the first bytes so the whole reply can be read in one go.
            int n = serialPort.BytesToRead;
            if (n > 0) 
                System.Threading.Thread.Sleep(100); // 这行很必要的
            n = serialPort.BytesToRead;
            byte[] buf = new byte[n];
            serialPort.Read(buf, 0, n);
            
            flag_Result = ParseBuffer(buf); //这句是串口接收到得数据，可以用来比较，或者放在界面上

            // Detaching and closing after the first reply makes each Set or Read handle exactly
            // one answer; the next call reopens the port.
            serialPort.DataReceived -= SerialPort_DataReceived;

            serialPort.Close();
        }

        /// <summary>
        /// Frame layout: bytes 0-3 fixed header, 4-7 the value 83 little-endian, 8 command 0xF5,
        /// 9-12 fixed, 13-16 the value 64 little-endian, 17-28 fixed, 29-34 the six settings, 35-36
        /// markers, 37-68 voice text, 69-84 fixed tail. The finished frame is 85 bytes long.
        /// </summary>
        static byte[] SetBuffer(int show,int voice,int device,string voiceContent, int rs485Baudrate, int unitHeight, int colorOrder)
        {
            // Scratch buffer; only the filled part is copied out at the end.
            byte[] buf = new byte[1024];
            byte[] bVoiceContent = Encoding.GetEncoding("gb2312").GetBytes(voiceContent);
            int buflen = 83;
            int packageid = 64;
            int index = 0;
            buf[index++] = 0xfe;
            buf[index++] = 0x5c;
            buf[index++] = 0x4b;
            buf[index++] = 0x89;
            buf[index++] = (byte)buflen;
            buf[index++] = (byte)(buflen >> 8);
            buf[index++] = (byte)(buflen >> 16);
            buf[index++] = (byte)(buflen >> 24);
            buf[index++] = 0xF5;
            buf[index++] = 0x01;
            buf[index++] = 0x02;
            buf[index++] = 0x03;
            buf[index++] = 0x04;
            buf[index++] = (byte)packageid;
            buf[index++] = (byte)(packageid >> 8);
            buf[index++] = (byte)(packageid >> 16);
            buf[index++] = (byte)(packageid >> 24);
            buf[index++] = 0x02;
            buf[index++] = 0x02;
            buf[index++] = 0x00;
            buf[index++] = 0x00; //唯一编号 
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            // Each setting is cast to a byte, so only its low 8 bits are sent; 300 becomes 44.
            buf[index++] = (byte)show;
            buf[index++] = (byte)voice;
            buf[index++] = (byte)device;
            buf[index++] = (byte)rs485Baudrate;
            buf[index++] = (byte)unitHeight;
            buf[index++] = (byte)colorOrder;
            buf[index++] = 0x11;
            buf[index++] = 0x12;
            // Writes exactly 32 bytes: the first 32 bytes of the GB2312 text, padded with spaces;
            // "AB" gives 0x41 0x42 followed by 30 spaces.
            for (int i = 0; i < 32; i++)
            {
                if (i < bVoiceContent.Length)
                    buf[index++] = bVoiceContent[i];
                else
                    buf[index++] = 32; //空格字符
            }
            buf[index++] = 0x13;
            buf[index++] = 0x14;
            buf[index++] = 0x15;
            buf[index++] = 0x16;
            buf[index++] = 0x17;
            buf[index++] = 0x18;
            buf[index++] = 0x19;
            buf[index++] = 0x1A;
            buf[index++] = 0x1B;
            buf[index++] = 0x1C;
            buf[index++] = 0x1D;
            buf[index++] = 0x1E;
            buf[index++] = 0x1F;
            buf[index++] = 0x20;
            buf[index++] = 0xff;
            buf[index++] = 0xFF;

            // Trims the frame to the bytes written, 85 here.
            byte[] outBuf = new byte[index];
            Array.Copy(buf, 0, outBuf, 0, index);
            return outBuf;
        }

        /// <summary>
        /// Works like Set over the same transports, but sends the read frame, whose reply fills the
        /// startup fields.
        /// </summary>
        public static void Read(int type, string ip, string port)
        {
            byte[] buf = ReadBuffer();
            flag_Result = 0;
            switch (type)
            {
                case 0:
                    led = new LedClass();
                    led.LedIp = ip;
                    led.SocketInit();
                    led.SendData(buf);
                    Thread thRecUdp = new Thread(() => { RecUdp(); });
                    thRecUdp.IsBackground = true;
                    thRecUdp.Start();
                    break;
                case 1:
                    if (serialPort == null)
                        serialPort = new SerialPort()
                        {
                            PortName = port,
                            BaudRate = 9600,
                            StopBits = StopBits.One,
                            DataBits = 8,
                            Parity = Parity.None
                        };

                    if (!serialPort.IsOpen)
                        serialPort.Open();

                    serialPort.Write(buf, 0, buf.Length);

                    serialPort.DataReceived -= SerialPort_DataReceived;
                    serialPort.DataReceived += SerialPort_DataReceived;
                    break;
            }

        }
        /// <summary>
        /// Same layout as SetBuffer with command 0xF6; the defaults fill the setting bytes with 1,
        /// 1, 0, 1, 0, 0, and the empty text makes the voice area all spaces.
        /// </summary>
        private static byte[] ReadBuffer(int show = 1, int voice = 1, int device = 0, string voiceContent = "", int rs485Baudrate = 1, int unitHeight = 0, int colorOrder = 0)
        {
            byte[] buf = new byte[1024];
            byte[] bVoiceContent = Encoding.GetEncoding("gb2312").GetBytes(voiceContent);
            int buflen = 83;
            int packageid = 64;
            int index = 0;
            buf[index++] = 0xfe;
            buf[index++] = 0x5c;
            buf[index++] = 0x4b;
            buf[index++] = 0x89;
            buf[index++] = (byte)buflen;
            buf[index++] = (byte)(buflen >> 8);
            buf[index++] = (byte)(buflen >> 16);
            buf[index++] = (byte)(buflen >> 24);
            buf[index++] = 0xF6;
            buf[index++] = 0x01;
            buf[index++] = 0x02;
            buf[index++] = 0x03;
            buf[index++] = 0x04;
            buf[index++] = (byte)packageid;
            buf[index++] = (byte)(packageid >> 8);
            buf[index++] = (byte)(packageid >> 16);
            buf[index++] = (byte)(packageid >> 24);
            buf[index++] = 0x02;
            buf[index++] = 0x02;
            buf[index++] = 0x00;
            buf[index++] = 0x00; //唯一编号 
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = 0x00;
            buf[index++] = (byte)show;
            buf[index++] = (byte)voice;
            buf[index++] = (byte)device;
            buf[index++] = (byte)rs485Baudrate;
            buf[index++] = (byte)unitHeight;
            buf[index++] = (byte)colorOrder;
            buf[index++] = 0x11;
            buf[index++] = 0x12;
            for (int i = 0; i < 32; i++)
            {
                if (i < bVoiceContent.Length)
                    buf[index++] = bVoiceContent[i];
                else
                    buf[index++] = 32;//空格字符
            }
            buf[index++] = 0x13;
            buf[index++] = 0x14;
            buf[index++] = 0x15;
            buf[index++] = 0x16;
            buf[index++] = 0x17;
            buf[index++] = 0x18;
            buf[index++] = 0x19;
            buf[index++] = 0x1A;
            buf[index++] = 0x1B;
            buf[index++] = 0x1C;
            buf[index++] = 0x1D;
            buf[index++] = 0x1E;
            buf[index++] = 0x1F;
            buf[index++] = 0x20;
            buf[index++] = 0xff;
            buf[index++] = 0xFF;

            byte[] outBuf = new byte[index];
            Array.Copy(buf, 0, outBuf, 0, index);
            return outBuf;
        }

        /// <summary>
        /// Returns 1 or -1 for a write reply, -2 for a read reply shorter than 83 bytes, -1 for any
        /// reply under 18 bytes, and 2 after filling the startup fields.
        /// </summary>
        static int ParseBuffer(byte[] buf)
        {
            if (buf.Length < 18) return -1;

            byte buf_cmd= buf[8];
            // For a write reply, byte 17 must be the ASCII character '1' (0x31) for the write to
            // count as a success.
            if (buf_cmd == 0xf5 && buf[17] == '1') return 1;//设置成功
            if (buf_cmd == 0xf5 && buf[17] != '1') return -1;//设置失败
            if (buf_cmd == 0xf6 && buf.Length < 83) return -2; //读取返回数据不完整

            // A value of 255 at byte 27 makes every field take its default: show 1, voice 1,
            // device 0, baud code 1, height 0, order 0.
            show = buf[27] == 255 ? 1: buf[27];
            voice = buf[27] == 255 ? 1:buf[28];
            device = buf[27] == 255 ? 0:buf[29];
            // Baud codes outside 1 to 5 become 1, so 7 gives 1 and 3 stays 3.
            rs485Baudrate= buf[27] == 255 ? 1 :(buf[30]<=5 && buf[30] >= 1) ? buf[30]:1; //如果接收到得波特率1-5之间，则按常规波特率处理，否则统一默认为9600
            unitHeight = buf[27] == 255 ? 0 : buf[31];
            colorOrder = buf[27] == 255 ? 0 : buf[32];
            byte[] bVoice = new byte[32];
            // Bytes 35-66 hold the voice text; it is decoded as GB2312, and any padding spaces
            // stay in voiceContent.
            Array.Copy(buf, 35, bVoice, 0, 32);
            voiceContent = Encoding.GetEncoding("gb2312").GetString(bVoice);

            return 2; //读取成功
        }


    }
}
