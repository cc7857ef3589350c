/*
 * Builds outgoing byte frames for the display controller. CjDataBuffer packs a page's type-1 items
 * into one frame, ListNmDataBuffer cuts a payload into 256-byte pieces and wraps each in its own
 * numbered frame, and VoiceBuff wraps text. Every frame starts with 0xFE, carries a big-endian
 * length counted from byte 1, and ends with an XOR of the bytes after the 0xFE; chunk frames also
 * carry a CRC16 before that XOR. Text is GB2312 throughout. Each builder fills a 1024-byte scratch
 * array, then copies out only the bytes written.
 */
using System;
using System.Collections.Generic;
using System.Text;
// 协议 - 485
namespace LedManager
{
    public static class DataBuffer485
    {

        /// <summary>
        /// Returns null when the page has no item with SucaiType 1. A first pass sums 5 header
        /// bytes plus up to 16 text bytes per item, so the length can be written before the items.
        /// The second pass must apply the same 16-byte cap, or the length and the XOR range would
        /// not match what is written. Example: one item with 2-byte text gives cjTemplen 7, length
        /// field 21 and a 23-byte frame.
        /// </summary>
        public static byte[] CjDataBuffer(PageClass _page, int _addr)
        {
            bool isCj = false;
            byte[] mybuffer = new byte[1024];
            int tempBodyLen = 0;  //报文总长度
            int cjTemplen = 0; //采集数据总长度
            int k = 0;
            byte Xor;
            for (int i = 0; i < _page.Sucai.Count; i++)
            {
                if (_page.Sucai[i].SucaiType == 1)
                {
                    isCj = true;
                    int byteslen = 0;
                    if (Encoding.GetEncoding("gb2312").GetBytes(_page.Sucai[i].SucaiText).Length <= 16)
                    {
                        byteslen = Encoding.GetEncoding("gb2312").GetBytes(_page.Sucai[i].SucaiText).Length;
                    }
                    else
                    {
                        byteslen = 16;
                    }
                    cjTemplen = cjTemplen + 5 + byteslen;
                }
            }
            if (!isCj)
                return null;
            // 14 counts byte 1 through the address at index 14, so the length spans everything
            // after the 0xFE up to the last text byte, excluding the XOR.
            tempBodyLen = cjTemplen + 14;                  //报文总长度(包括帧尾)
            mybuffer[k++] = 254;//0   帧头
            mybuffer[k++] = 152;//1
            mybuffer[k++] = (byte)(tempBodyLen >> 8);//2
            mybuffer[k++] = (byte)(tempBodyLen);//3
            mybuffer[k++] = 151;//4  消息类型 - 数据传送
            mybuffer[k++] = 55;//5  数据命令 - 2阶段
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = (byte)_addr;//14     地址
            for (int i = 0; i < _page.Sucai.Count; i++)
            {
                if (_page.Sucai[i].SucaiType == 1)
                {
                    // Each item is its UID and a zero byte, then the color repeated in both
                    // four-bit halves, then font shifted left four bits ORed with size, then the
                    // capped text length and the text bytes.
                    mybuffer[k++] = (byte)_page.Sucai[i].SucaiUid;
                    mybuffer[k++] = 0;
                    mybuffer[k++] = (byte)(_page.Sucai[i].SucaiColor << 4 | _page.Sucai[i].SucaiColor);
                    mybuffer[k++] = (byte)(_page.Sucai[i].SucaiFont << 4 | _page.Sucai[i].SucaiSize);
                    int byteslen = 0;
                    if (Encoding.GetEncoding("gb2312").GetBytes(_page.Sucai[i].SucaiText).Length <= 16)
                    {
                        byteslen = Encoding.GetEncoding("gb2312").GetBytes(_page.Sucai[i].SucaiText).Length;
                    }
                    else
                    {
                        byteslen = 16;
                    }
                    mybuffer[k++] = (byte)byteslen;
                    for (int j = 0; j < byteslen; j++)
                    {
                        mybuffer[k++] = Encoding.GetEncoding("gb2312").GetBytes(_page.Sucai[i].SucaiText)[j];
                    }
                }
            }
            // Here tempBodyLen equals k - 1, so the XOR spans index 1 through the last text byte.
            Xor = GetXor(mybuffer, 1, tempBodyLen);
            mybuffer[k++] = Xor;

            byte[] bufferBack = new byte[k];
            for (int i = 0; i < k; i++)
            {
                bufferBack[i] = mybuffer[i];
            }
            return bufferBack;
        }
        /// <summary>
        /// Frames one chunk: after the shared 15-byte header come a constant 1, the total chunk
        /// count and the 1-based chunk index, then the chunk, a CRC16 and the XOR. Example: a
        /// 256-byte chunk gives length field 275 (0x01 0x13) and a 277-byte frame. Null input
        /// returns null.
        /// </summary>
        static byte[] NmDataBuffer(int _addr, byte[] bufSource, int maxPack, int packIndex)
        {
            if (bufSource == null)
                return null;
            byte[] mybuffer = new byte[1024];
            int tempBodyLen = 0;  //报文总长度
            int k = 0;
            int nmTemplen = 0; //数据总长度

            nmTemplen = bufSource.Length;
            tempBodyLen = nmTemplen + 19;                  //报文总长度(包括帧尾)
            mybuffer[k++] = 254;//0   帧头
            mybuffer[k++] = 152;//1
            mybuffer[k++] = (byte)(tempBodyLen >> 8);//2
            mybuffer[k++] = (byte)(tempBodyLen);//3
            mybuffer[k++] = 151;//4  消息类型 - 数据传送
            mybuffer[k++] = 84;//5  数据命令 - 2阶段
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = 0;
            mybuffer[k++] = (byte)_addr;//14     地址
            mybuffer[k++] = 1;
            mybuffer[k++] = (byte)maxPack;//总包数
            mybuffer[k++] = (byte)(packIndex+1);//索引
            for (int i = 0; i < bufSource.Length; i++)
            {
                mybuffer[k++] = bufSource[i];
            }
            // The CRC covers index 1 through the last payload byte, leaving out the 0xFE head.
            // CRC16 returns {Hi, Lo}, and the low byte is written first.
            byte[] myCrcBuf = new byte[k-1];       //计算CRC 校验

            Array.Copy(mybuffer, 1, myCrcBuf, 0, k-1);
            byte[] CRCbuf = CRC16(myCrcBuf);
            mybuffer[k++] = CRCbuf[1];
            mybuffer[k++] = CRCbuf[0];

            // tempBodyLen (payload + 19) equals k - 1 at this point, so the XOR also covers the
            // two CRC bytes.
            byte Xor = GetXor(mybuffer, 1, tempBodyLen);//计算异或校验
            mybuffer[k++] = Xor; 

            byte[] myBufForNet = new byte[k];

            for (int i = 0; i < k; i++)
            {
                myBufForNet[i] = mybuffer[i];
            }
            return myBufForNet;
        }
        /// <summary>
        /// Cuts the source into consecutive 256-byte pieces, with a shorter last piece. For
        /// example, 600 bytes give 256, 256 and 88, and an empty array gives an empty list. The
        /// array must not be null.
        /// </summary>
        static List<byte[]> ListTempDataBuffer(byte[] bufSource)
        {
            List<byte[]> buflist = new List<byte[]>();
            const int PackLen = 256;
            int haslen = 0;
            while (haslen < bufSource.Length)
            {
                int tempLen = PackLen;
                if (haslen + PackLen >= bufSource.Length)
                {
                    tempLen = bufSource.Length - haslen;
                }
                byte[] tempBuf = new byte[tempLen];
                Array.Copy(bufSource, haslen, tempBuf, 0, tempLen);
                buflist.Add(tempBuf);
                haslen = haslen + tempLen;
            }
            return buflist;
        }
        /// <summary>
        /// 分包数据包
        /// </summary>
        /// <param name="_addr"></param>
        /// <param name="bufSource"></param>
        /// <returns></returns>
        public static List<byte[]> ListNmDataBuffer(int _addr, byte[] bufSource)
        {
            // Null or empty input yields an empty list. Otherwise there is one frame per piece,
            // each carrying the total count and its own index.
            List<byte[]> buflist = new List<byte[]>();
            if (bufSource == null)
                return buflist;
            List<byte[]> buflistTemp=ListTempDataBuffer(bufSource);
            int len = buflistTemp.Count;
            for (int i = 0; i < len; i++)
            {
                byte[] tempbuf = NmDataBuffer(_addr, buflistTemp[i], len, i);
                buflist.Add(tempbuf);
            }
            return buflist;
        }

        /// <summary>
        /// XORs count bytes starting at index. Callers pass index 1 so the 0xFE head is left out.
        /// </summary>
        private static byte GetXor(byte[] buf, int index, int count)
        {
            byte result = 0;
            for (int i = index; i < index + count; i++)
            {
                result = (byte)(result ^ buf[i]);
            }
            return result;
        }
          

       


        /// <summary>
        /// 计算CRC16
        /// </summary>
        /// <param name="sourcebuf"></param>
        /// <returns></returns>
        public static byte[] CRC16(byte[] sourcebuf)
        {
            // Hi and Lo together hold a 16-bit register that starts at 0xFFFF. Each bit step
            // shifts it right by one, moving Hi's low bit into Lo's top bit. When the bit shifted
            // out of Lo was 1, the register is XORed with 0xA001. This is the reflected CRC-16
            // known from Modbus. Empty input returns {0xFF, 0xFF}.
            byte Hi = 0xFF;//高CRC字节
            byte Lo = 0xFF;//低字节
            for (int i = 0; i < sourcebuf.Length; i++)
            {
                Lo ^= sourcebuf[i];		/* 将消息的第一个字节与Lo异或 */

                for (int j = 0; j < 8; j++)
                {
                    byte tempH = (byte)(Hi & 0x01);
                    byte tempL = (byte)(Lo & 0x01);
                    Hi >>= 1;      /* 先将CRC_Hi右移1位 */
                    Hi &= 0x7F;
                    Lo >>= 1;
                    Lo &= 0x7F;
                    if (tempH == 0x01) Lo |= 0x80;
                    if (tempL == 0x01)
                    {
                        Hi = (byte)(Hi ^ 0xA0);/* 将当前的CRC值与0xA001进行异或运算 */
                        Lo = (byte)(Lo ^ 0x01);
                    }
                }
            }
            byte[] buf ={Hi,Lo};
            return buf;       /* 返回带结果的CRC */
    
        }



        /// <summary>
        /// Returns null for null text. Unlike the other frames, the address sits at byte 1 and
        /// there is no run of zero bytes. The inner length at bytes 7-8 is the text length plus 2,
        /// counting the 0x01 0x00 pair before the text. Empty text therefore gives an 11-byte
        /// header plus the XOR.
        /// </summary>
        public static byte[] VoiceBuff(string _voicetext,int addr)
        {
            if (_voicetext == null)
            {
                return null;
            }
            else
            {
                byte[] dataBuf = new byte[1024];

                byte[] byTemp = Encoding.GetEncoding("gb2312").GetBytes(_voicetext);
                int myLen = 0;


                int k = 0;
                int myBodyLen = byTemp.Length;
                // 10 = the header bytes after the 0xFE; length counts from byte 1 to the end of the
                // text. Example: 6 text bytes give myLen 16, and the frame with its XOR is 18 bytes.
                myLen = myBodyLen + 10;           //报文总长度(包括帧尾)
                dataBuf[k++] = 254;//头
                dataBuf[k++] = (byte)addr;//地址
                dataBuf[k++] =(byte)( myLen >> 8);
                dataBuf[k++] = (byte)(myLen);
                dataBuf[k++] = 0x99;//消息类型 - 音频
                dataBuf[k++] = 0x73;
                dataBuf[k++] = 0xfd;//语音段标志 还有后续数据段
                dataBuf[k++] = (byte)((byTemp.Length+2) >> 8);
                dataBuf[k++] = (byte)(byTemp.Length+2);
                dataBuf[k++] = 0x01;//子消息体类型 0x1 文本模式
                dataBuf[k++] = 0x00;
                for (int i = 0; i < myBodyLen; i++)//消息体
                {
                    dataBuf[k++] = byTemp[i];
                }
                // k - 1 bytes from index 1 is every byte after the 0xFE, matching myLen.
                byte Xor = GetXor(dataBuf, 1, k - 1);
                dataBuf[k++] = Xor;


                byte[] dataBufBack = new byte[k];
                Array.Copy(dataBuf, dataBufBack, k);
                return dataBufBack;
            }



        }
    }
}
