/*
 * Console driver for the LED manager. Main reads one command per line until end of input or
 * "quit". It hands start, stop and save to AppManager, and set and read to AppManagerLedSet, then
 * polls AppManagerLedSet.flag_Result after those two. An exception from any line, such as too few
 * words or a non-number, is printed and the loop goes on. After every line the queued log messages
 * are printed.
 */
using System;
using System.Text;
using System.Threading;

namespace LedTest
{
    /// <summary>
    /// 程序入口：逐行读取命令 start / stop / save / set / read / quit，每行之后打印日志
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Registers the code-page encodings so that Encoding.GetEncoding("gb2312"), which the
            // frame builders use for item text, can be found.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            AppManager.Init();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // A blank line runs no command, but the log below is still printed.
                    if (w.Length == 0) { }
                    else if (w[0] == "start")
                        AppManager.Start(Num(w[1]), w[2], w[3], Num(w[4]));
                    else if (w[0] == "stop")
                        AppManager.Stop();
                    else if (w[0] == "save")
                        AppManager.Save();
                    else if (w[0] == "set")
                    {
                        AppManagerLedSet.Set(Num(w[1]), w[2], w[3], Num(w[4]), Num(w[5]), Num(w[6]), w[7], Num(w[8]), Num(w[9]), Num(w[10]));
                        WaitResult();
                    }
                    else if (w[0] == "read")
                    {
                        AppManagerLedSet.Read(Num(w[1]), w[2], w[3]);
                        // The settings are printed only when the result is 2, which is what an
                        // answered read gives in the tests.
                        if (WaitResult() == 2)
                            Console.WriteLine("show {0} voice {1} device {2} voiceContent [{3}] rs485Baudrate {4} unitHeight {5} colorOrder {6}",
                                AppManagerLedSet.show, AppManagerLedSet.voice, AppManagerLedSet.device, AppManagerLedSet.voiceContent,
                                AppManagerLedSet.rs485Baudrate, AppManagerLedSet.unitHeight, AppManagerLedSet.colorOrder);
                    }
                    else
                        Console.WriteLine("unknown command: " + w[0]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
                foreach (string msg in AppManager.GetLogMsgs())
                    Console.WriteLine(msg);
            }
            AppManager.Stop();
        }

        /// <summary>
        /// 数字参数，未用的可写 -
        /// </summary>
        static int Num(string word)
        {
            // A "-" counts as 0. Any other word must parse, or int.Parse throws and Main prints
            // the error.
            return word == "-" ? 0 : int.Parse(word);
        }

        /// <summary>
        /// 等待结果最多 3 秒，打印 flag_Result
        /// </summary>
        static int WaitResult()
        {
            // 300 steps of 10 ms give the 3 s limit. The value stays 0 when nothing set it in
            // time.
            for (int i = 0; i < 300 && AppManagerLedSet.flag_Result == 0; i++)
                Thread.Sleep(10);
            Console.WriteLine("result: " + AppManagerLedSet.flag_Result);
            return AppManagerLedSet.flag_Result;
        }
    }
}
