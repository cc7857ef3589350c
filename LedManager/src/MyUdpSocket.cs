using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Communication
{
    /// <summary>
    /// UDP to one card: a socket on a free local port, a background loop that queues every
    /// datagram that comes back, GetBuffer hands them out.
    /// </summary>
    public class MyUdpSocket
    {
        UdpClient udp;
        IPEndPoint remote;
        readonly List<byte[]> recBuffer = new List<byte[]>();

        public void SocketInit(string ip, int port)
        {
            remote = new IPEndPoint(IPAddress.Parse(ip), port);
            udp = new UdpClient(0);
            Thread thRec = new Thread(RecLoop);
            thRec.IsBackground = true;
            thRec.Start();
        }

        /// <summary>
        /// 发送一个数据报；未初始化时不发送
        /// </summary>
        public void SendData(byte[] buf)
        {
            if (udp == null) return;
            udp.Send(buf, buf.Length, remote);
        }

        /// <summary>
        /// 取出已接收的数据并清空
        /// </summary>
        public List<byte[]> GetBuffer()
        {
            lock (recBuffer)
            {
                List<byte[]> datas = new List<byte[]>(recBuffer);
                recBuffer.Clear();
                return datas;
            }
        }

        private void RecLoop()
        {
            IPEndPoint from = null;
            while (true)
            {
                byte[] buf = udp.Receive(ref from);
                lock (recBuffer)
                {
                    recBuffer.Add(buf);
                }
            }
        }
    }
}
