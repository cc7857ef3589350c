/*
 * Decodes replies from the device. VerifyBuffer finds a frame in raw received bytes, checks its
 * signature, length and trailer, trims the buffer to that frame and reports its command byte. The
 * other methods read fields at fixed offsets counted from a frame that starts at its 0xFE head.
 * Multi-byte lengths in replies are little-endian, unlike the big-endian lengths in outgoing
 * frames, and text is decoded as GB2312.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LedManager
{
    public static class Unbuffer
    {

        /// <summary>
        /// Formats the eight bytes at indices 17-24 as two-digit uppercase hex joined by dashes.
        /// For example, bytes 1, 10, 255, 0, 0, 0, 0, 2 give "01-0A-FF-00-00-00-00-02". A buffer
        /// shorter than 25 bytes throws.
        /// </summary>
        public static string GetCode(byte[] buf)
        {
            string testcode = "";
            for (int i = 17; i < 25; i++)
            {
                string code = buf[i].ToString("X");
                testcode += code.Length == 1 ? "0" + code : code;
                if (i < 24)
                    testcode += "-";
            }

            return testcode;
        }
        /// <summary>
        /// Reads only byte 17, so a buffer shorter than 18 bytes throws IndexOutOfRangeException.
        /// </summary>
        public static bool GetResult(byte[] buf)
        {
            if (buf[17] == 49)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Reads a little-endian 32-bit length from bytes 13-16, then walks records from index 17
        /// up to that length or the buffer end. Each record uses the five-byte item header
        /// CjDataBuffer writes: UID, three skipped bytes, a length byte, then that many text bytes.
        /// Example: zflen 7 with bytes 05 00 00 00 02 'A' 'B' yields {5: "AB"}. A truncated record
        /// stops the walk, and a repeated UID makes Add throw. If the top length byte is 128 or
        /// more, zflen is negative and nothing is parsed.
        /// </summary>
        public static Dictionary<UInt64, string> ParseCollect(byte[] _buf)
        {
            Dictionary<UInt64, string> returndic = new Dictionary<ulong, string>();
            if (_buf == null || _buf.Length < 17)
                return returndic;
            int zflen = _buf[13] + _buf[14] * 256 + _buf[15] * 256 * 256 + _buf[16] * 256 * 256 * 256;
            if (zflen > 0)
            {
                int k = 17;
                int end = (int)Math.Min(17L + zflen, _buf.Length);
                while (k < end)
                {
                    if (k + 5 > _buf.Length)
                        break;
                    byte ui = _buf[k];//UID
                    k = k + 5;
                    int bufLen = _buf[k - 1];
                    if (k + bufLen > _buf.Length)
                        break;
                    string value = System.Text.Encoding.GetEncoding("gb2312").GetString(_buf, k, bufLen);
                    k = k + bufLen;
                    returndic.Add(ui, value);
                }
            }
            return returndic;
        }

        /// <summary>
        /// Each record starts with 9 GB2312 characters parsed as a decimal UID, and a little-endian
        /// 32-bit length sits 48 bytes from the record start. Text begins right after that length
        /// and is bufLen - 10 bytes long, but k still advances by the full bufLen, skipping 10
        /// trailing bytes. Parsing stops on a non-numeric UID, a length under 10, or a record that
        /// runs past the buffer.
        /// </summary>
        public static Dictionary<UInt64, string> ParseInternal(byte[] _buf)
        {
            Dictionary<UInt64, string> returndic = new Dictionary<ulong, string>();
            if (_buf == null || _buf.Length < 17)
                return returndic;
            int zflen = _buf[13] + _buf[14] * 256 + _buf[15] * 256 * 256 + _buf[16] * 256 * 256 * 256;
            if (zflen > 0)
            {
                int k = 17;
                long end = 17L + zflen - 5;
                while (k < end)
                {
                    if (k + 52 > _buf.Length)
                        break;
                    string uidstr = System.Text.Encoding.GetEncoding("gb2312").GetString(_buf, k, 9);
                    UInt64 uidvalue;
                    if (!UInt64.TryParse(uidstr, out uidvalue))
                        break;
                    k += 48;
                    int bufLen = _buf[k] + _buf[k + 1] * 256 + _buf[k + 2] * 256 * 256 + _buf[k + 3] * 256 * 256 * 256;
                    k += 4;
                    if (bufLen < 10 || (long)k + bufLen - 10 > _buf.Length)
                        break;
                    string value = System.Text.Encoding.GetEncoding("gb2312").GetString(_buf, k, bufLen - 10);
                    k = k + bufLen;
                    returndic.Add(uidvalue, value);
                }
            }
            return returndic;
        }

        /// <summary>
        /// Builds a "year-month-day hour:minute:second" string from GB2312 text at fixed offsets
        /// 19-34, without checking that the fields are valid.
        /// </summary>
        public static string GetDate(byte[] buf)
        {
            string dateTime = "";
            string year = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 19, 4);
            string month = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 23, 2);
            string day = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 25, 2);
            string week = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 27, 2);
            string H = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 29, 2);
            string m = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 31, 2);
            string s = System.Text.Encoding.GetEncoding("gb2312").GetString(buf, 33, 2);
            dateTime = year + "-" + month + "-" + day + " " + H + ":" + m + ":" + s;
            return dateTime;
        }
        /// <summary>
        /// Only the first 0xFE is tried as the head, and it must be followed by 0x5C 0x4B 0x89. A
        /// little-endian 32-bit frame length follows at head offsets 4-7. On failure, false is
        /// returned and both refs are unchanged.
        /// </summary>
        public static bool VerifyBuffer(ref byte[] buf, ref int cmd)
        {
            int bufLen = buf.Length;
            int headPostion = -1;
            //找到包头
            for (int i = 0; i < bufLen; i++)
            {
                if (buf[i] == 254)
                {
                    headPostion = i;
                    break;
                }

            }
            if (headPostion > -1 && headPostion + 7 < bufLen)
            {

                if (buf[headPostion + 1] == 0x5C && buf[headPostion + 2] == 0x4B && buf[headPostion + 3] == 0x89)
                {
                    int bodlen = buf[headPostion + 4] + buf[headPostion + 5] * 256 + buf[headPostion + 6] * 256 * 256 + buf[headPostion + 7] * 256 * 256 * 256;
                    // The minimum of 9 ensures byte 8, the command, exists, and the upper bound
                    // keeps the copy inside buf.
                    if (bodlen >= 9 && bodlen <= bufLen - headPostion)
                    {
                        // The frame is accepted only if it ends in two 0xFF bytes.
                        if (buf[headPostion + bodlen - 1] == 0xFF && buf[headPostion + bodlen - 2] == 0xFF)
                        {
                            byte[] tempBuf = new byte[bodlen];
                            Array.Copy(buf, headPostion, tempBuf, 0, bodlen);
                            cmd = tempBuf[8];
                            // From here the caller's array holds exactly the frame, with its head
                            // at index 0, which is the base the fixed offsets above assume.
                            buf = tempBuf;

                            return true;

                        }

                    }
                }
            }
            return false;

        }
       

    }
}
