using System.Diagnostics;
using System.Threading;
using RFID.Stubs;
using Xunit;

namespace RFID.Tests
{
    /// <summary>
    /// One test a job, through Comm and the stand-in reader.
    /// </summary>
    public class ReaderTests : IClassFixture<ReaderFixture>
    {
        readonly Comm comm;
        /// <summary>
        /// Shared output buffer; the helpers and asserts take slices of it, which are copies, so a
        /// later call that overwrites it leaves earlier results intact.
        /// </summary>
        readonly byte[] buf = new byte[64];
        int len;
        byte err;

        public ReaderTests(ReaderFixture fixture)
        {
            comm = fixture.Comm;
        }

        byte[] request()
        {
            byte[] uid = new byte[16];
            Assert.Equal(0, comm.HitagS_Request(uid, out len, out err));
            return uid[..len];
        }

        byte[] readPage(byte n)
        {
            Assert.Equal(0, comm.HitagS_ReadPage(n, buf, out len, out err));
            return buf[..len];
        }

        [Fact]
        public void HardwareVersion()
        {
            Assert.Equal(0, comm.Sys_GetHWVersion(buf, out len, out err));
            Assert.True(len > 0);
        }

        [Fact]
        public void Buzzer()
        {
            Assert.Equal(0, comm.Sys_SetBuzzer(20, out err));
        }

        [Fact]
        public void Led()
        {
            Assert.Equal(0, comm.Sys_SetLed(1, 20, out err));
        }

        [Fact]
        public void AntennaOffLeavesNoTagUntilOn()
        {
            Assert.Equal(0, comm.Sys_SetAnt(0, out err));
            // With the antenna off, the stub refuses every tag command with ERR_NO_TAG.
            Assert.Equal(-3, comm.HitagS_Request(buf, out len, out err));
            Assert.Equal(ReaderStub.ERR_NO_TAG, err);
            Assert.Equal(0, comm.Sys_SetAnt(1, out err));
            request();
        }

        [Fact]
        public void RequestGivesTheUidOnPageZero()
        {
            byte[] uid = request();
            Assert.Equal(4, uid.Length);
            Assert.Equal(uid, readPage(0));
        }

        [Fact]
        public void SelectGivesConfigurationPageForItsUidOnly()
        {
            byte[] uid = request();
            Assert.Equal(0, comm.HitagS_Select(uid, uid.Length, buf, out len, out err));
            Assert.Equal(readPage(1), buf[..len]);

            // One changed byte is enough, because the stub compares all four UID bytes.
            uid[0] ^= 0xFF;
            Assert.Equal(-3, comm.HitagS_Select(uid, uid.Length, buf, out len, out err));
            Assert.Equal(ReaderStub.ERR_UID, err);
        }

        [Fact]
        public void WrittenPageReadsBack()
        {
            byte[] data = { 1, 2, 3, 4 };
            // Page 10 is kept apart from page 20, which LockedPageRefusesWrite locks for the rest
            // of the run, so the two tests pass in either order.
            Assert.Equal(0, comm.HitagS_WritePage(10, data, data.Length, out err));
            Assert.Equal(data, readPage(10));
        }

        [Fact]
        public void LockedPageRefusesWrite()
        {
            byte[] data = { 5, 6, 7, 8 };
            Assert.Equal(0, comm.HitagS_LockPage(20, out err));
            Assert.Equal(-3, comm.HitagS_WritePage(20, data, data.Length, out err));
            Assert.Equal(ReaderStub.ERR_LOCKED, err);
        }

        [Fact]
        public void QuietTagIgnoresRequest()
        {
            Assert.Equal(0, comm.HitagS_Quiet(out err));
            Assert.Equal(-3, comm.HitagS_Request(buf, out len, out err));
            Assert.Equal(ReaderStub.ERR_NO_TAG, err);

            // Switching the antenna on clears the stub's quiet flag, so later tests can request
            // the tag again.
            comm.Sys_SetAnt(0, out err);
            comm.Sys_SetAnt(1, out err);
        }

        [Fact]
        public void FormatAsFdxbReadsBack()
        {
            // The one byte ahead of the 12 data bytes is the lock flag the stub reads; any nonzero
            // value would lock all 64 pages and make later writes fail.
            Assert.Equal(0, comm.HitagS_HitagS2FDXB(0, new byte[] { 1, 2, 3, 4, 5 }, new byte[] { 6, 7 }, 8, 9,
                new byte[] { 10, 11, 12 }, out err));
            Assert.Equal(0, comm.HitagS_GetFDX_B(buf, out len, out err));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, buf[..len]);
        }

        [Fact]
        public void FormatAsIdReadsBack()
        {
            byte[] id = { 0xA1, 0xA2, 0xA3, 0xA4, 0xA5 };
            Assert.Equal(0, comm.HitagS_HitagS2ID(0, id, id.Length, out err));
            Assert.Equal(0, comm.ID_GetId(buf, out len, out err));
            Assert.Equal(id, buf[..len]);
        }

        [Fact]
        public void EarlierCallsTimerDoesNotEndALaterWait()
        {
            Assert.Equal(0, comm.Sys_SetBuzzer(1, out err));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(0, comm.Sys_SetBuzzer(1, out err));
            // Starts the third call about 1450 ms after the second, near the end of the wait that
            // NoReplyIsTimeoutAfterWait measures, so a timer left over from the second call would
            // fire while the third waits out the stub's 20 ms delay.
            Thread.Sleep(1450 - (int)watch.ElapsedMilliseconds);
            Assert.Equal(0, comm.Sys_SetBuzzer(1, out err));
        }
    }
}
