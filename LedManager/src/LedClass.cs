/*
 * Holds a display's settings and its link. LedClass keeps XML-serialized settings plus
 * runtime-only fields marked XmlIgnore, and owns PageClass pages; each page holds SucaiClass items
 * whose fields feed the frame builders. CommunicationType 0 selects a UDP socket bound to LedIp on
 * port 8800, and any other value selects a TCP client. SendData and GetData act on whichever
 * socket SocketInit created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Communication;
using System.Xml.Serialization;

namespace LedManager
{
    public class LedClass
    {
        [XmlAttribute]
        public string LedName;
        [XmlAttribute]
        public int LedColor;
        [XmlAttribute]
        public string LedIp;
        [XmlAttribute]
        public int LedXpoint;
        [XmlAttribute]
        public int LedYpoint;
        [XmlAttribute]
        public int LedWidth;
        [XmlAttribute]
        public int LedHeight;
        /// <summary>
        /// The XmlIgnore fields here, the sockets and PageNum exist only at runtime and are not
        /// saved to or read from the XML.
        /// </summary>
        [XmlIgnore]
        public int LedOnline;
        [XmlIgnore]
        public MyUdpSocket Udpsk;
        [XmlIgnore]
        public MyTcpClient Tcpsk;
        [XmlAttribute]
        public string VoiceText;//待播放文字
        [XmlAttribute]
        public int VoiceInterface;//语音接口号 0,1
        [XmlIgnore]
        public int PageNum;   //页码
        [XmlAttribute]
        public int CommunicationType;
        [XmlAttribute]
        public string LedCode;
        /// <summary>
        /// With no attribute, XmlSerializer writes Page as child elements. The constructor creates
        /// the list so a new object starts with an empty list, not null.
        /// </summary>
        public List<PageClass> Page;

        public LedClass()
        {
            Page = new List<PageClass>();
        }

        /// <summary>
        /// Only the UDP branch is given an address, using LedIp and port 8800. The TCP branch only
        /// constructs the client, and no address is passed to it.
        /// </summary>
        public void SocketInit()
        {
            if (this.CommunicationType == 0)
            {
                Udpsk = new MyUdpSocket();
                Udpsk.SocketInit(this.LedIp, 8800);
            }
            else
            {
                Tcpsk = new MyTcpClient();
            }
        }



        /// <summary>
        /// In UDP mode with no socket, the buffer is not sent; a new MyUdpSocket is created
        /// instead. In TCP mode, an exception from SendBuffer sets Tcpsk to null, so later sends do
        /// nothing until a new client is assigned.
        /// </summary>
        public void SendData(byte[] buf)
        {
            if (this.CommunicationType == 0)
            {
                if (Udpsk != null)
                {
                    Udpsk.SendData(buf);
                }
                else
                {
                    Udpsk = new MyUdpSocket();
                }
            }
            else
            {
                if (this.Tcpsk != null)
                {
                    try
                    {
                        Tcpsk.SendBuffer(buf);
                    }
                    catch
                    {
                        Tcpsk = null;
                    }

                }
                else
                {

                }
            }
        }
        /// <summary>
        /// 只接收UDP客户端
        /// </summary>
        /// <returns></returns>
        public List<byte[]> GetData()
        {
            List<byte[]> dataList = new List<byte[]>();
            if (this.CommunicationType == 0)
            {
                if (Udpsk != null)
                {
                    dataList = Udpsk.GetBuffer();
                }
                else
                {
                    Udpsk = new MyUdpSocket();
                }
            }
            else
            {
                if (this.Tcpsk != null)
                {
                    try
                    {
                    }
                    catch
                    {
                        Tcpsk = null;
                    }

                }
                else
                {

                }
            }
            return dataList;
        }
        /// <summary>
        /// 只处理接收数据
        /// </summary>
        private void LedCardParser()
        {

            while (true)
            {
                try
                {
                }
                catch (Exception)
                {
                }
                Thread.Sleep(1000);
            }
        }

    }


    /// <summary>
    /// A named page whose Sucai items are serialized as child elements. The constructor makes the
    /// list non-null.
    /// </summary>
    public class PageClass
    {
        [XmlAttribute]
        public string PageName;
        public List<SucaiClass> Sucai;
        public PageClass()
        {
            Sucai = new List<SucaiClass>();
        }
    }

    /// <summary>
    /// The frame builders pack only items with SucaiType 1. SucaiText is GB2312-encoded and cut to
    /// 16 bytes. SucaiUid, SucaiColor, SucaiFont and SucaiSize are written into single bytes or
    /// four-bit halves.
    /// </summary>
    public class SucaiClass
    {
        [XmlAttribute]
        public string SucaiName; //素材昵称
        [XmlAttribute]
        public int SucaiType; //素材类型
        [XmlAttribute]
        public int SucaiUid;  //素材UID
        [XmlAttribute]
        public int SucaiColor;  //素材颜色
        [XmlAttribute]
        public int SucaiSize;  //素材尺寸
        [XmlAttribute]
        public int SucaiFont;  //素材字体
        [XmlAttribute]
        public int SucaiShow; //显示方式
        [XmlAttribute]
        public int SucaiTime; //显示时间
        [XmlAttribute]
        public int SucaiSpeed; //移动速度
        [XmlAttribute]
        public int SucaiWidth; //宽
        [XmlAttribute]
        public int SucaiHeight; //高
        [XmlAttribute]
        public int SucaiXpoint; //起点X
        [XmlAttribute]
        public int SucaiYpoint; //起点Y
        [XmlAttribute]
        public string SucaiText; //内容
        [XmlIgnore]
        public string SucaiOldText; //最近显示的内容
        [XmlAttribute]
        public string DataSource;  //数据来源
        [XmlAttribute]
        public int DelayTime;  //延迟时间
       
    }
}
