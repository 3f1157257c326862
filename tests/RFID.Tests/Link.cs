using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using RFID.Stubs;

namespace RFID.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair in a fresh temporary folder: Comm opens Host, the reader's side is Dev.
    /// </summary>
    public class Link : IDisposable
    {
        public readonly string Host;
        public readonly string Dev;
        readonly string dir;
        readonly Process socat;

        public Link()
        {
            // Comm's reply timer fires on a pool thread, which tests that block pool threads would delay.
            ThreadPool.SetMinThreads(16, 16);
            dir = Directory.CreateTempSubdirectory().FullName;
            Host = Path.Combine(dir, "HOST");
            Dev = Path.Combine(dir, "DEV");
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Host + " pty,raw,echo=0,link=" + Dev);
            for (int i = 0; i < 50 && !(File.Exists(Host) && File.Exists(Dev)); i++)
            {
                Thread.Sleep(100);
            }
        }

        public virtual void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// The stand-in reader on Dev and a Comm opened on Host.
    /// </summary>
    public class ReaderFixture : Link
    {
        public readonly Comm Comm = new Comm();
        readonly Process stub;

        public ReaderFixture()
        {
            stub = Process.Start("dotnet", new[] { typeof(ReaderStub).Assembly.Location, Dev });
            Comm.openPort(Host, 9600, 8, Parity.None, StopBits.One);

            // The first call waits out the stand-in's start-up.
            byte[] version = new byte[64];
            int len;
            byte err;
            for (int i = 0; i < 5 && Comm.Sys_GetHWVersion(version, out len, out err) != 0; i++)
            {
            }
        }

        public override void Dispose()
        {
            Comm.closePort();
            stub.Kill();
            stub.WaitForExit();
            base.Dispose();
        }
    }
}
