/*
 * Runs one pass through a reader on the serial port named by the first argument. It reads the
 * hardware version and sounds the buzzer, then requests a Hitag S tag, selects it by the UID just
 * returned and reads page 4, printing each call's return code and error byte.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace RFID.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Comm comm = new Comm();
            // A non-zero result means the port did not open, so nothing further is tried.
            if (comm.openPort(args[0], 9600, 8, Parity.None, StopBits.One) != 0)
            {
                Console.WriteLine("cannot open " + args[0]);
                return;
            }

            byte[] buf = new byte[256];
            int len;
            byte err;

            int ret = comm.Sys_GetHWVersion(buf, out len, out err);
            Console.WriteLine("version: " + ret + " err " + err + " " + Encoding.ASCII.GetString(buf, 0, len));

            ret = comm.Sys_SetBuzzer(50, out err);
            Console.WriteLine("buzzer: " + ret + " err " + err);

            byte[] uid = new byte[16];
            int uidLen;
            ret = comm.HitagS_Request(uid, out uidLen, out err);
            Console.WriteLine("request: " + ret + " err " + err + " uid " + BitConverter.ToString(uid, 0, uidLen));

            // Select takes the UID and length that Request filled in; buf is reused, so the
            // configuration bytes replace the version text.
            ret = comm.HitagS_Select(uid, uidLen, buf, out len, out err);
            Console.WriteLine("select: " + ret + " err " + err + " config " + BitConverter.ToString(buf, 0, len));

            ret = comm.HitagS_ReadPage(4, buf, out len, out err);
            Console.WriteLine("page 4: " + ret + " err " + err + " " + BitConverter.ToString(buf, 0, len));

            comm.closePort();
        }
    }
}
