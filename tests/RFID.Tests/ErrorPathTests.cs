using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using Xunit;

namespace RFID.Tests
{
    /// <summary>
    /// Comm's error paths, with the test itself on Dev in the reader's place.
    /// </summary>
    public class ErrorPathTests
    {
        byte[] buf = new byte[64];
        int len;
        byte err;

        [Fact]
        public void OpenMissingPortReturnsTimeoutCode()
        {
            Comm comm = new Comm();
            Assert.Equal(-1, comm.openPort(Path.Combine(Path.GetTempPath(), "no-such-port"), 9600, 8, Parity.None, StopBits.One));
            comm.closePort();
        }

        [Fact]
        public async Task ReplyWithWrongChecksumIsFormatError()
        {
            using Link link = new Link();
            Comm comm = new Comm();
            Assert.Equal(0, comm.openPort(link.Host, 9600, 8, Parity.None, StopBits.One));
            using FileStream dev = new FileStream(link.Dev, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

            // Runs on a pool thread so this thread can read the 6-byte version request from Dev
            // and reply while the call waits.
            Task<int> call = Task.Run(() => comm.Sys_GetHWVersion(buf, out len, out err));
            byte[] frame = new byte[6];
            dev.ReadExactly(frame);
            // Status 0 and one data byte, with checksum 0x00 where 0x33 belongs.
            dev.Write(new byte[] { 0xAA, 0x00, 0x02, 0x00, 0x31, 0x00, 0xBB });

            Assert.Equal(-2, await call);
            comm.closePort();
        }

        [Fact]
        public void NoReplyIsTimeoutAfterWait()
        {
            using Link link = new Link();
            Comm comm = new Comm();
            Assert.Equal(0, comm.openPort(link.Host, 9600, 8, Parity.None, StopBits.One));
            Stopwatch watch = Stopwatch.StartNew();

            // Nothing reads Dev, so only Comm's reply timer can end this call.
            Assert.Equal(-1, comm.Sys_SetBuzzer(20, out err));
            Assert.InRange(watch.ElapsedMilliseconds, 1400, 2500);
            comm.closePort();
        }
    }
}
