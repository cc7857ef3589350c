/*
 * Checks the frame builders and Unbuffer against each other. Frames from DataBuffer and
 * DataBuffer485 are verified and parsed back to the items they came from, and hand-made replies
 * check the reply field readers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LedManager;
using Xunit;
using static LedTest.Tests.Setup;

namespace LedTest.Tests
{
    public class FrameTests
    {
        [Fact]
        public void DataBufferFramesReadBackByUnbuffer()
        {
            PageClass page = new PageClass();
            // Items of types 1, 2 and 3 are mixed. The type 1 frame must parse back to only the
            // type 1 pairs, and the type 2 frame to only the type 2 pairs.
            page.Sucai.Add(Item(1, 1, "温度"));
            page.Sucai.Add(Item(2, 123456, "欢迎"));
            page.Sucai.Add(Item(3, 3, "voice"));
            page.Sucai.Add(Item(1, 2, "0123456789abcdefXYZ"));
            page.Sucai.Add(Item(2, 7, "hi"));

            byte[] cj = DataBuffer.CjDataBuff(page), nm = DataBuffer.NmDataBuff(page, 3, true);
            int cmd = 0;
            Assert.True(Unbuffer.VerifyBuffer(ref cj, ref cmd) && cmd == 0x37);
            // The 19-character text comes back as its first 16 characters.
            Assert.Equal(new Dictionary<ulong, string> { [1] = "温度", [2] = "0123456789abcdef" }, Unbuffer.ParseCollect(cj));
            Assert.True(Unbuffer.VerifyBuffer(ref nm, ref cmd) && cmd == 0x54);
            Assert.Equal(new Dictionary<ulong, string> { [123456] = "欢迎", [7] = "hi" }, Unbuffer.ParseInternal(nm));
            // The frame ends with ledColor 3 little-endian, the flag as 1, then FF FF.
            Assert.Equal(new byte[] { 3, 0, 0, 0, 1, 0xFF, 0xFF }, nm[^7..]);

            PageClass voiceOnly = new PageClass();
            voiceOnly.Sucai.Add(Item(3, 3, "voice"));
            // A page with only a type 3 item gives null from both builders.
            Assert.Null(DataBuffer.CjDataBuff(voiceOnly));
            Assert.Null(DataBuffer.NmDataBuff(voiceOnly, 0, false));
        }

        [Fact]
        public void Crc16AndPacketCut()
        {
            Assert.Equal(new byte[] { 0x4B, 0x37 }, DataBuffer485.CRC16(Encoding.ASCII.GetBytes("123456789")));
            List<byte[]> packs = DataBuffer485.ListNmDataBuffer(9, new byte[600]);
            // 600 bytes are cut into data parts of 256, 256 and 88, and each packet is 21 bytes
            // longer than its part.
            Assert.Equal(new[] { 256 + 21, 256 + 21, 88 + 21 }, packs.ConvertAll(p => p.Length));
            Assert.Empty(DataBuffer485.ListNmDataBuffer(9, null));
        }

        [Fact]
        public void VerifyBufferFindsFrameAfterNoiseAndRefusesBadTail()
        {
            byte[] frame = DataBuffer.CjDataBuff(new PageClass { Sucai = { Item(1, 1, "a") } });
            // The frame gets three zero bytes before it and four after. VerifyBuffer must find it
            // and put just the frame back into the ref array.
            byte[] noisy = new byte[3 + frame.Length + 4];
            frame.CopyTo(noisy, 3);
            int cmd = 0;
            Assert.True(Unbuffer.VerifyBuffer(ref noisy, ref cmd));
            Assert.Equal(frame, noisy);

            // With the last FF gone, VerifyBuffer refuses the frame.
            frame[^1] = 0;
            Assert.False(Unbuffer.VerifyBuffer(ref frame, ref cmd));
        }

        [Fact]
        public void ReplyFieldsCodeResultDate()
        {
            byte[] reply = new byte[40];
            Encoding.ASCII.GetBytes("1\n2026121307153005").CopyTo(reply, 17);
            // GetCode gives the 8 bytes from 17 as dashed hex. GetResult is true for '1' and false
            // for '0' at 17. GetDate reads the digits after the newline as year, month and day,
            // skips two digits, then reads hour, minute and second.
            Assert.Equal("31-0A-32-30-32-36-31-32", Unbuffer.GetCode(reply));
            Assert.True(Unbuffer.GetResult(reply));
            Assert.Equal("2026-12-13 15:30:05", Unbuffer.GetDate(reply));
            reply[17] = (byte)'0';
            Assert.False(Unbuffer.GetResult(reply));
        }

        [Fact]
        public void ParsersStopAtMalformedRecord()
        {
            byte[] cj = DataBuffer.CjDataBuff(new PageClass { Sucai = { Item(1, 1, "ab"), Item(1, 2, "cd") } });
            cj[17 + 7 + 4] = 200; // second item's text length runs past the frame
            Assert.Equal(new Dictionary<ulong, string> { [1] = "ab" }, Unbuffer.ParseCollect(cj));

            byte[] nm = DataBuffer.NmDataBuff(new PageClass { Sucai = { Item(2, 1, "ab"), Item(2, 2, "cd") } }, 0, false);
            // A type 2 record for "ab" takes 48 + 4 + 2 + 10 = 64 bytes, so the second UID starts
            // at 17 + 64.
            nm[17 + 64] = (byte)'x'; // second record's UID is not a number
            Assert.Equal(new Dictionary<ulong, string> { [1] = "ab" }, Unbuffer.ParseInternal(nm));
        }
    }
}
