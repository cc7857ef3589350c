// Stand-in for the LED control card (no card here): answers the test tool on UDP 127.0.0.1:8800
// and, when a port is given, on serial 9600 8N1. It keeps the power-on settings of a set request
// and gives them back on a read; any other request is acknowledged.
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

class LedCard
{
    static readonly byte[] settings = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }; // none until a set
    static readonly byte[] voiceText = new byte[32];

    static void Main(string[] args)
    {
        Array.Fill(voiceText, (byte)' ');
        if (args.Length > 0)
        {
            SerialPort port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
            port.Open();
            Thread thSerial = new Thread(() =>
            {
                byte[] buf = new byte[4096];
                while (true)
                {
                    int n = port.Read(buf, 0, buf.Length);
                    Thread.Sleep(100); // the rest of the request
                    if (port.BytesToRead > 0)
                        n += port.Read(buf, n, Math.Min(port.BytesToRead, buf.Length - n));
                    byte[] answer = Answer(buf[..n]);
                    port.Write(answer, 0, answer.Length);
                }
            });
            thSerial.IsBackground = true;
            thSerial.Start();
        }
        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8800));
        Console.WriteLine("LedCard stand-in on udp 127.0.0.1:8800" + (args.Length > 0 ? " and " + args[0] : ""));
        while (true)
        {
            IPEndPoint from = null;
            byte[] answer = Answer(udp.Receive(ref from));
            udp.Send(answer, answer.Length, from);
        }
    }

    static byte[] Answer(byte[] req)
    {
        bool frame = req.Length > 8 && req[0] == 0xFE && req[1] == 0x5C && req[2] == 0x4B && req[3] == 0x89;
        byte cmd = req.Length > 8 ? req[8] : (byte)0;
        byte[] ans;
        lock (settings)
        {
            if (frame && cmd == 0xF6)
            {
                ans = new byte[85];
                Array.Copy(settings, 0, ans, 27, 6);
                Array.Copy(voiceText, 0, ans, 35, 32);
            }
            else
            {
                if (frame && cmd == 0xF5 && req.Length >= 69)
                {
                    Array.Copy(req, 29, settings, 0, 6);
                    Array.Copy(req, 37, voiceText, 0, 32);
                }
                ans = new byte[20];
                ans[17] = (byte)'1';
            }
        }
        byte[] head = { 0xFE, 0x5C, 0x4B, 0x89 };
        head.CopyTo(ans, 0);
        BitConverter.GetBytes(ans.Length).CopyTo(ans, 4);
        ans[8] = cmd;
        ans[^2] = 0xFF;
        ans[^1] = 0xFF;
        Console.WriteLine("request: " + Convert.ToHexString(req));
        Console.WriteLine("answer:  " + Convert.ToHexString(ans));
        return ans;
    }
}
