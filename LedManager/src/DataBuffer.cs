using System;
using System.Collections.Generic;
using System.Text;
// 协议 - UDP / 232
namespace LedManager
{
    public static class DataBuffer
    {
        /// <summary>
        /// Frame of the type 1 items; the items are laid out as DataBuffer485.CjDataBuffer writes
        /// them (bytes 15 up to its XOR). Returns null when the page has none.
        /// </summary>
        public static byte[] CjDataBuff(PageClass _page)
        {
            byte[] buf485 = DataBuffer485.CjDataBuffer(_page, 0);
            if (buf485 == null)
                return null;
            int cjTemplen = buf485.Length - 16; //采集数据总长度
            byte[] mybuffer = NewFrame(0x37, cjTemplen);
            Array.Copy(buf485, 15, mybuffer, 17, cjTemplen);
            return mybuffer;
        }

        /// <summary>
        /// Frame of the type 2 items: per item a 48-byte field with the UID as 9 ASCII digits, the
        /// record length (text + 10) little-endian, the GB2312 text and 10 one-byte settings; then
        /// ledColor little-endian and the flag. Returns null when the page has none.
        /// </summary>
        public static byte[] NmDataBuff(PageClass _page, int ledColor, bool flag)
        {
            int nmTemplen = 5; //数据总长度，含结尾 5 字节
            for (int i = 0; i < _page.Sucai.Count; i++)
            {
                if (_page.Sucai[i].SucaiType == 2)
                {
                    nmTemplen = nmTemplen + 62 + Encoding.GetEncoding("gb2312").GetBytes(_page.Sucai[i].SucaiText).Length;
                }
            }
            if (nmTemplen == 5)
                return null;
            byte[] mybuffer = NewFrame(0x54, nmTemplen);
            int k = 17;
            for (int i = 0; i < _page.Sucai.Count; i++)
            {
                SucaiClass sc = _page.Sucai[i];
                if (sc.SucaiType == 2)
                {
                    byte[] uid = Encoding.ASCII.GetBytes(sc.SucaiUid.ToString("D9"));
                    Array.Copy(uid, 0, mybuffer, k, 9);//UID
                    k += 48;
                    byte[] text = Encoding.GetEncoding("gb2312").GetBytes(sc.SucaiText);
                    int recLen = text.Length + 10;
                    mybuffer[k++] = (byte)recLen;
                    mybuffer[k++] = (byte)(recLen >> 8);
                    mybuffer[k++] = (byte)(recLen >> 16);
                    mybuffer[k++] = (byte)(recLen >> 24);
                    for (int j = 0; j < text.Length; j++)//内容
                    {
                        mybuffer[k++] = text[j];
                    }
                    mybuffer[k++] = (byte)sc.SucaiColor;
                    mybuffer[k++] = (byte)sc.SucaiSize;
                    mybuffer[k++] = (byte)sc.SucaiFont;
                    mybuffer[k++] = (byte)sc.SucaiShow;
                    mybuffer[k++] = (byte)sc.SucaiTime;
                    mybuffer[k++] = (byte)sc.SucaiSpeed;
                    mybuffer[k++] = (byte)sc.SucaiWidth;
                    mybuffer[k++] = (byte)sc.SucaiHeight;
                    mybuffer[k++] = (byte)sc.SucaiXpoint;
                    mybuffer[k++] = (byte)sc.SucaiYpoint;
                }
            }
            mybuffer[k++] = (byte)ledColor;//屏幕颜色
            mybuffer[k++] = (byte)(ledColor >> 8);
            mybuffer[k++] = (byte)(ledColor >> 16);
            mybuffer[k++] = (byte)(ledColor >> 24);
            mybuffer[k++] = (byte)(flag ? 1 : 0);
            return mybuffer;
        }

        /// <summary>
        /// 语音帧，同 485
        /// </summary>
        public static byte[] VoiceBuff(string _voicetext, int addr)
        {
            return DataBuffer485.VoiceBuff(_voicetext, addr);
        }

        /// <summary>
        /// Frame of dataLen + 19 bytes: FE 5C 4B 89, whole length, command, 01 02 03 04, data
        /// length (both little-endian), the data from 17, FF FF.
        /// </summary>
        static byte[] NewFrame(byte cmd, int dataLen)
        {
            int tempBodyLen = dataLen + 19;  //报文总长度
            byte[] mybuffer = new byte[tempBodyLen];
            int k = 0;
            mybuffer[k++] = 0xFE;//帧头
            mybuffer[k++] = 0x5C;
            mybuffer[k++] = 0x4B;
            mybuffer[k++] = 0x89;
            mybuffer[k++] = (byte)tempBodyLen;
            mybuffer[k++] = (byte)(tempBodyLen >> 8);
            mybuffer[k++] = (byte)(tempBodyLen >> 16);
            mybuffer[k++] = (byte)(tempBodyLen >> 24);
            mybuffer[k++] = cmd;//8  命令
            mybuffer[k++] = 0x01;
            mybuffer[k++] = 0x02;
            mybuffer[k++] = 0x03;
            mybuffer[k++] = 0x04;
            mybuffer[k++] = (byte)dataLen;//13  数据长度
            mybuffer[k++] = (byte)(dataLen >> 8);
            mybuffer[k++] = (byte)(dataLen >> 16);
            mybuffer[k++] = (byte)(dataLen >> 24);
            mybuffer[tempBodyLen - 2] = 0xFF;//帧尾
            mybuffer[tempBodyLen - 1] = 0xFF;
            return mybuffer;
        }
    }
}
