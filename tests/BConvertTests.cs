/*
 * Checks that BConvert writes numbers most significant byte first and reads them back, that a
 * ChduBlockIndex rebuilt from its own Bytes keeps its type, stamp flag and ID, and that a
 * MessageStamp survives ToBytes and GetObject.
 */
using System.Collections.Generic;
using System.Linq;
using PrireTia.CHDU;
using Xunit;

namespace Tests
{
    public class BConvertTests
    {
        [Fact]
        public void NumbersTravelBigEndian()
        {
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, BConvert.LongToBytes(0x01020304, 4));
            // 500 in two bytes is 0x01, 0xF4, which reads back as 1 * 256 + 244 = 500.
            Assert.Equal(500, BConvert.BytesToLong(BConvert.LongToBytes(500, 2).ToList()));

            ChduBlockIndex index = new ChduBlockIndex(true, EMessageType.LoginDocumentSuccess, EMessagePart.Stamp, 41);
            ChduBlockIndex back = new ChduBlockIndex(index.Bytes);
            Assert.Equal(EMessageType.LoginDocumentSuccess, back.MessageType);
            Assert.True(back.IsStampMessage);
            Assert.Equal(41, back.ID);
        }

        [Fact]
        public void StampSurvivesBytesAndEmptyDataIsNoStamp()
        {
            MessageStamp stamp = new MessageStamp { LastFailBlock = 17, FailCounts = 2, ReceiptNumber = 5 };

            MessageStamp back = (MessageStamp)BConvert.GetObject(stamp.ToBytes().ToList(), typeof(MessageStamp));

            Assert.Equal(17, back.LastFailBlock);
            Assert.Equal(2, back.FailCounts);
            Assert.Equal(5, back.ReceiptNumber);
            // IdentificationID was never set and comes back as -1; an empty byte list yields null
            // rather than a stamp.
            Assert.Equal(-1, back.IdentificationID);
            Assert.Null(BConvert.GetObject(new List<byte>(), typeof(MessageStamp)));
        }
    }
}
