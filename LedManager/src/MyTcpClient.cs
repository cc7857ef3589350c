using System.Net.Sockets;

namespace Communication
{
    /// <summary>
    /// TCP to one card; the caller connects it, SendBuffer throws when it is not connected.
    /// </summary>
    public class MyTcpClient : TcpClient
    {
        public void SendBuffer(byte[] buf)
        {
            GetStream().Write(buf, 0, buf.Length);
        }
    }
}
