/*
 * Loads an LedClass configuration from "ledConfig.xml" and, once Start runs, sends each item of
 * the first page's list to the display over UDP, RS-232 or RS-485, again and again, until Stop
 * clears flag_App. The sender turns each item into a byte frame with DataBuffer or DataBuffer485,
 * chosen by its SucaiType, writes it, then sleeps for the item's DelayTime. Every sent or received
 * frame is logged as hex text into logMsgs under a lock, and GetLogMsgs drains those entries. Init
 * has to run before Start, because the sender threads read led.Page[0] with no null check.
 */
using Common;
using LedManager;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace LedTest
{
    public class AppManager
    {
        /// <summary>
        /// 是否要开启
        /// </summary>
        public static bool flag_App = false; 
        public static LedClass led;

        /// <summary>
        /// Shared by Start, the serial sender threads, SerialPort_DataReceived and Stop; stays null
        /// until Start runs with type 1 or 2.
        /// </summary>
        static SerialPort serialPort;

        /// <summary>
        /// 初始化加载配置
        /// </summary>
        public static void Init()
        {
            try
            {
                // Any failure to read or deserialize the file is caught and replaced by the
                // default below.
                led = XmlSerialize.XmlFileToObjct<LedClass>("ledConfig.xml");
            }
            catch
            {
                // The default holds exactly one page with an empty item list, so led.Page[0].Sucai
                // exists and the sender loops only sleep.
                led = new LedClass() { Page = new List<PageClass>() { new PageClass() { Sucai = new List<SucaiClass>() } } };
            }
        }


        /// <summary>
        /// 开启推送，新开线程执行推送功能
        /// </summary>
        public static void Start(int type,string ip,string port,int _addr485)
        {
            // Set before any thread starts so that their while loops run at least once.
            flag_App = true;//允许推送
            // Read later by Send485 when it builds addressed frames.
            addr485 = _addr485;

            // Type 0 is UDP to ip, 1 is RS-232 on port, 2 is RS-485 on port; any other value
            // starts nothing but still leaves flag_App true.
            switch (type)
            {
                case 0:
                    led.LedIp = ip;
                    // The socket is initialised before the sender and receiver threads start using
                    // led.
                    led.SocketInit();
                    Thread thSendUdp = new Thread(() => { SendUdp(); });
                    // Background threads do not keep the process alive; they end on their own once
                    // flag_App is false.
                    thSendUdp.IsBackground = true;
                    thSendUdp.Start();

                    Thread thRecUdp = new Thread(() => { RecUdp(); });
                    thRecUdp.IsBackground = true;
                    thRecUdp.Start();
                    break;
                case 1:
                    // Fixed at 9600 baud, 8 data bits, no parity, one stop bit.
                    serialPort = new SerialPort()
                    {
                        PortName = port,
                        BaudRate = 9600,
                        StopBits = StopBits.One,
                        DataBits = 8,
                        Parity = Parity.None
                    };
                    // Open throws if the port cannot be opened, and by then flag_App is already
                    // true.
                    serialPort.Open();
                    // Stop may close the port between the sender's IsOpen check and its Write.
                    Thread th232 = new Thread(() => { try { Send232(); } catch (InvalidOperationException) { } });
                    th232.IsBackground = true;
                    th232.Start();

                    // Replies from the device are read and logged by SerialPort_DataReceived on
                    // the port's event thread.
                    serialPort.DataReceived += SerialPort_DataReceived;
                    break;
                case 2:
                    serialPort = new SerialPort()
                    {
                        PortName = port,
                        BaudRate = 9600,
                        StopBits = StopBits.One,
                        DataBits = 8,
                        Parity = Parity.None
                    };
                    serialPort.Open();
                    // Guarded the same way as the RS-232 sender above.
                    Thread th485 = new Thread(() => { try { Send485(); } catch (InvalidOperationException) { } });
                    th485.IsBackground = true;
                    th485.Start();

                    serialPort.DataReceived += SerialPort_DataReceived;
                    break;
            }
        }

        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int n = serialPort.BytesToRead;
                // After the first bytes arrive, a 20 ms wait lets the rest of the frame come in,
                // so the count read next covers the whole batch.
                if (n > 0)
                    System.Threading.Thread.Sleep(20); // 这行很必要的
                n = serialPort.BytesToRead;
                byte[] buf = new byte[n];
                serialPort.Read(buf, 0, n);
                AddLog(buf,1); //这句是串口接收到得数据，可以用来比较，或者放在界面上
            }
            catch (InvalidOperationException)
            {
                // Stop closed the port during the wait
            }
        }

        /// <summary>
        /// Runs on its own thread and makes one pass over the item list per loop.
        /// </summary>
        private static void SendUdp()
        {
            while (flag_App)
            {
                foreach (var item in led.Page[0].Sucai)
                {
                    // Checking inside the item loop lets Stop take effect before the next item
                    // rather than only after the whole page.
                    if (!flag_App) return;
                    switch (item.SucaiType)
                    {
                        // Each item is wrapped in a fresh one-item PageClass, so the frame builder
                        // sees only that item.
                        case 1:
                            {
                                PageClass p = new PageClass() { Sucai = new List<SucaiClass>() };
                                p.Sucai.Add(item);
                                byte[] buf = DataBuffer.CjDataBuff(p);
                                AddLog(buf,0);
                                led.SendData(buf);
                            }
                            break;
                        case 2:
                            {
                                PageClass p = new PageClass() { Sucai = new List<SucaiClass>() };
                                p.Sucai.Add(item);
                                byte[] buf = DataBuffer.NmDataBuff(p, led.LedColor, false);
                                AddLog(buf,0);
                                led.SendData(buf);
                            }
                            break;
                        case 3:
                            // The voice frame is built straight from the item's text; types other
                            // than 1, 2 and 3 send nothing but still wait below.
                            byte[] buf1 = DataBuffer.VoiceBuff(item.SucaiText, 2);
                            AddLog(buf1,0);
                            led.SendData(buf1);
                            break;
                    }

                    // Thread.Sleep takes milliseconds, so DelayTime 500 pauses half a second after
                    // the item, and DelayTime 0 becomes a 1 ms pause.
                    int tmr = item.DelayTime == 0 ? 1 : item.DelayTime;
                    System.Threading.Thread.Sleep(tmr);
                }
                // The pause also keeps the loop from spinning at full speed when the item list is
                // empty.
                System.Threading.Thread.Sleep(5);
                //内容发送完毕之后，休息5ms重新开始发送
            }
        }

        ///<summary>
        /// 232发送线程
        /// </summary>
        private static void Send232()
        {
            while (flag_App)
            {
                foreach (var item in led.Page[0].Sucai)
                {
                    if (!flag_App) return;
                    // Once Stop has closed the port, the thread returns instead of writing.
                    if (!serialPort.IsOpen) return;

                    switch (item.SucaiType)
                    {
                        case 1:
                            {
                                PageClass p = new PageClass() { Sucai = new List<SucaiClass>() };
                                p.Sucai.Add(item);
                                byte[] buf = DataBuffer.CjDataBuff(p);
                                AddLog(buf,0);
                                serialPort.Write(buf, 0, buf.Length);
                            }
                            break;
                        case 2:
                            {
                                PageClass p = new PageClass() { Sucai = new List<SucaiClass>() };
                                p.Sucai.Add(item);
                                byte[] buf = DataBuffer.NmDataBuff(p, led.LedColor, false);
                                AddLog(buf,0);
                                serialPort.Write(buf, 0, buf.Length);
                            }
                            break;
                        case 3:
                            // The RS-232 voice frame passes 0 as the second argument, where the
                            // UDP sender passes 2.
                            byte[] buf1 = DataBuffer.VoiceBuff(item.SucaiText, 0);
                            AddLog(buf1,0);
                            serialPort.Write(buf1, 0, buf1.Length); ;
                            break;
                    }

                    int tmr = item.DelayTime == 0 ? 1 : item.DelayTime;
                    System.Threading.Thread.Sleep(tmr);
                }
                System.Threading.Thread.Sleep(5);
                //内容发送完毕之后，休息5ms重新开始发送
            }
        }

        ///<summary>
        /// 485发送线程
        /// </summary>
        private static void Send485()
        {
            while (flag_App)
            {
                foreach (var item in led.Page[0].Sucai)
                {
                    if (!flag_App) return;
                    if (!serialPort.IsOpen) return;

                    switch (item.SucaiType)
                    {
                        case 1:
                            {
                                PageClass p = new PageClass() { Sucai = new List<SucaiClass>() };
                                p.Sucai.Add(item);
                                // RS-485 frames come from DataBuffer485 and carry the address
                                // given to Start.
                                byte[] buf = DataBuffer485.CjDataBuffer(p, addr485);
                                AddLog(buf,0);
                                serialPort.Write(buf, 0, buf.Length);
                            }
                            break;
                        case 2:
                            {
                                PageClass p = new PageClass() { Sucai = new List<SucaiClass>() };
                                p.Sucai.Add(item);
                                byte[] buf = DataBuffer.NmDataBuff(p, led.LedColor, false);
                                // The general text frame is split by DataBuffer485 into several
                                // addressed frames, and each one is logged and written separately.
                                List<byte[]> bufList = DataBuffer485.ListNmDataBuffer(addr485, buf);
                                foreach (var buf485 in bufList)
                                {
                                    AddLog(buf485,0);
                                    serialPort.Write(buf485, 0, buf485.Length);
                                }

                            }
                            break;
                        case 3:
                            byte[] buf1 = DataBuffer485.VoiceBuff(item.SucaiText, addr485);
                            AddLog(buf1,0);
                            serialPort.Write(buf1, 0, buf1.Length); ;
                            break;
                    }

                    int tmr = item.DelayTime == 0 ? 1 : item.DelayTime;
                    System.Threading.Thread.Sleep(tmr);
                }
                System.Threading.Thread.Sleep(5);
                //内容发送完毕之后，休息5ms重新开始发送
            }
        }

        /// <summary>
        /// 停止推送
        /// </summary>
        public static void Stop()
        {
            // Clearing the flag ends the sender and UDP receiver loops at their next check;
            // closing the port makes the serial sender return at its IsOpen check.
            flag_App = false;
            if (serialPort != null && serialPort.IsOpen)
                serialPort.Close();
        }

        /// <summary>
        /// 保存参数
        /// </summary>
        public static void Save()
        {
            // Writes the current configuration to the same file that Init reads.
            XmlSerialize.ObjctToXmlFile<LedClass>(led, "ledConfig.xml");
        }

        /// <summary>
        /// Pending log lines, filled from several threads; every access locks on this list itself.
        /// </summary>
        private static readonly List<string> logMsgs = new List<string>();


        /// <summary>
        /// Each byte becomes two uppercase hex digits and a space, so {0x0A, 0xFF} gives "0A FF ";
        /// null gives an empty string.
        /// </summary>
        static string bytesToString(byte[] buf)
        {
            string str = "";
            if (buf == null) { return str; }
            foreach (byte b in buf)
            {
                str += b.ToString("X2");
                str += " ";
            }

            return str;
        }
        /// <summary>
        /// Set by Start and read only by Send485.
        /// </summary>
        private static int addr485 = 0;

        static void AddLog(string msg)
        {
            lock (logMsgs)
                logMsgs.Add(DateTime.Now.ToString() + " " + msg);
        }

        /// <summary>
        /// 添加日志
        /// </summary>
        static void AddLog(byte[] buf,int type=0)
        {
            // Type 0 marks a sent frame, and any other value marks a received one.
            string typeMsg = type == 0 ? "发送： " : "接收： ";
            // The sender, the UDP receiver and the serial handler log from their own threads.
            lock (logMsgs)
                logMsgs.Add("【"+DateTime.Now.ToString() +"】 "+typeMsg+ bytesToString(buf));
        }

        //私有命令，接收返回值
        private static void RecUdp()
        {
            // Polls the UDP socket every 10 ms while flag_App holds and logs each returned frame
            // as received.
            while (flag_App)
            {
                List<byte[]> datas = led.GetData();
                foreach (var buf in datas)
                {
                    AddLog(buf,1);
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// 获取最新消息
        /// </summary>
        /// <returns></returns>
        public static List<string> GetLogMsgs()
        {
            // Copies the pending entries and then clears them, under AddLog's lock, so no entry
            // is added between the copy and the clear.
            List<string> rMsgs = new List<string>();
            try
            {
                lock (logMsgs)
                {
                    foreach (var item in logMsgs)
                    {
                        rMsgs.Add(item);
                    }
                    logMsgs.Clear();
                }
            }
            catch
            {

            }

            // Returns an empty list when nothing is pending.
            return rMsgs;
        }

    }
}
