// Stand-in for the 125 kHz RFID reader device, which is not attached to these machines. It answers
// Comm's frames on one end of a socat pseudo-terminal pair and holds one Hitag S tag in its field.
using System;
using System.IO;
using System.Threading;

namespace RFID.Stubs
{
    public class ReaderStub
    {
        const byte STX = 0xAA;
        const byte ETX = 0xBB;

        public const byte ERR_FRAME = 0x01;
        public const byte ERR_COMMAND = 0x02;
        public const byte ERR_PARAM = 0x03;
        public const byte ERR_NO_TAG = 0x04;
        public const byte ERR_UID = 0x05;
        public const byte ERR_PAGE = 0x06;
        public const byte ERR_LOCKED = 0x07;

        const int PAGES = 64;

        static bool antennaOn = true;
        static bool quiet = false;
        static byte[,] pages = new byte[PAGES, 4];
        static bool[] locked = new bool[PAGES];
        static byte[] fdxb = new byte[12];
        static byte[] id = new byte[5];

        public static void Main(string[] args)
        {
            byte[] uid = { 0x1A, 0x2B, 0x3C, 0x4D };
            byte[] config = { 0xCA, 0x00, 0x00, 0xAA };
            for (int i = 0; i < 4; i++)
            {
                pages[0, i] = uid[i];
                pages[1, i] = config[i];
            }

            FileStream dev = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            while (true)
            {
                if (readByte(dev) != STX)
                {
                    continue;
                }

                byte[] head = { readByte(dev), readByte(dev) };
                byte[] body = new byte[head[1]];
                for (int i = 0; i < body.Length; i++)
                {
                    body[i] = readByte(dev);
                }
                byte crc = readByte(dev);
                byte etx = readByte(dev);

                byte check = (byte)(head[0] ^ head[1]);
                foreach (byte b in body)
                {
                    check ^= b;
                }

                byte[] reply;
                if (body.Length == 0 || check != crc || etx != ETX)
                {
                    reply = fail(ERR_FRAME);
                }
                else
                {
                    reply = answer(body[0], body[1..], uid);
                }

                byte[] frame = new byte[reply.Length + 5];
                frame[0] = STX;
                frame[1] = head[0];
                frame[2] = (byte)reply.Length;
                reply.CopyTo(frame, 3);
                for (int i = 1; i < frame.Length - 2; i++)
                {
                    frame[frame.Length - 2] ^= frame[i];
                }
                frame[frame.Length - 1] = ETX;

                // A reader needs some milliseconds to talk to the tag before it answers.
                Thread.Sleep(20);
                dev.Write(frame, 0, frame.Length);
                dev.Flush();
            }
        }

        static byte readByte(FileStream dev)
        {
            int b;
            try
            {
                b = dev.ReadByte();
            }
            catch (IOException)
            {
                b = -1;
            }
            // The link is gone once socat ends.
            if (b < 0)
            {
                Environment.Exit(0);
            }
            return (byte)b;
        }

        static byte[] ok(byte[] data)
        {
            byte[] reply = new byte[data.Length + 1];
            data.CopyTo(reply, 1);
            return reply;
        }

        static byte[] fail(byte code)
        {
            return new byte[] { 1, code };
        }

        static byte[] page(int n)
        {
            return new byte[] { pages[n, 0], pages[n, 1], pages[n, 2], pages[n, 3] };
        }

        // Expected parameter count per command; -1 means one or more.
        static int paramCount(byte cmd)
        {
            switch (cmd)
            {
                case 0x51: case 0x56: case 0x57: case 0x58: case 0x5C: return 0;
                case 0x52: case 0x54: case 0x5A: case 0x60: return 1;
                case 0x53: return 2;
                case 0x59: return 4;
                case 0x5B: return 5;
                case 0x5D: return 13;
                case 0x5E: return -1;
                default: return -2;
            }
        }

        static byte[] answer(byte cmd, byte[] p, byte[] uid)
        {
            int want = paramCount(cmd);
            if (want == -2)
            {
                return fail(ERR_COMMAND);
            }
            if ((want >= 0 && p.Length != want) || (want == -1 && p.Length < 1))
            {
                return fail(ERR_PARAM);
            }
            if (cmd >= 0x56 && !antennaOn)
            {
                return fail(ERR_NO_TAG);
            }
            if ((cmd == 0x5A || cmd == 0x5B || cmd == 0x60) && p[0] >= PAGES)
            {
                return fail(ERR_PAGE);
            }

            switch (cmd)
            {
                case 0x51:
                    return ok(System.Text.Encoding.ASCII.GetBytes("STUB-RDR 1.0"));
                case 0x52:
                    Console.WriteLine("buzzer " + p[0] + " ms");
                    return ok(new byte[0]);
                case 0x53:
                    Console.WriteLine("LED " + p[0] + " for " + p[1] + " ms");
                    return ok(new byte[0]);
                case 0x54:
                    antennaOn = p[0] != 0;
                    if (antennaOn)
                    {
                        quiet = false;
                    }
                    return ok(new byte[0]);
                case 0x56:
                    return ok(fdxb);
                case 0x57:
                    return ok(id);
                case 0x58:
                    return quiet ? fail(ERR_NO_TAG) : ok(uid);
                case 0x59:
                    for (int i = 0; i < 4; i++)
                    {
                        if (p[i] != uid[i])
                        {
                            return fail(ERR_UID);
                        }
                    }
                    return ok(page(1));
                case 0x5A:
                    return ok(page(p[0]));
                case 0x5B:
                    if (locked[p[0]])
                    {
                        return fail(ERR_LOCKED);
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        pages[p[0], i] = p[1 + i];
                    }
                    return ok(new byte[0]);
                case 0x5C:
                    quiet = true;
                    return ok(new byte[0]);
                case 0x5D:
                    fdxb = p[1..];
                    break;
                case 0x5E:
                    id = p[1..];
                    break;
                case 0x60:
                    locked[p[0]] = true;
                    return ok(new byte[0]);
            }

            // Both format commands end here: a set lock flag locks every page.
            if (p[0] != 0)
            {
                for (int i = 0; i < PAGES; i++)
                {
                    locked[i] = true;
                }
            }
            return ok(new byte[0]);
        }
    }
}
