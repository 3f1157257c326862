/*
 * Drives an RFID reader over a serial port using a framed request/reply protocol. A caller opens
 * the port with openPort and then calls the public Sys_, HitagS_ and ID_ wrappers. Each wrapper
 * packs its arguments into a payload and passes it to optFunction, which frames and writes the
 * request, polls for the reply until a whole frame arrives or a timer fires, checks the frame and
 * returns its data. Every call returns 0 on success or a negative code; a reader-side failure
 * comes back as ERR_ACK with the reader's error byte in errCode. All calls share one port and one
 * timeout flag, so each call expects no other call to be running on the same instance.
 */
using System;
using System.IO.Ports;

using System.Timers;
using System.Threading;


namespace RFID
{
    public class Comm
    {
        const bool DEBUG = true;

        /// <summary>
        /// Size of every request, reply and scratch buffer; receive reads are capped so they never
        /// write past it.
        /// </summary>
        const int BUFFER_SIZE = 1024;
        const int READ_TIMEOUT = 200;

        /// <summary>
        /// Negative return codes; 0 means success. openPort also reports any failure to open as
        /// ERR_TIMEOUT.
        /// </summary>
        const int ERR_TIMEOUT = -1;
        const int ERR_FORMAT = -2;
        const int ERR_ACK = -3;
        const int ERR_PARAM = -4;

        /// <summary>
        /// First and last byte of every frame, in both directions.
        /// </summary>
        const byte STX = 0xAA;
        const byte ETX = 0XBB;

        /// <summary>
        /// Command codes, sent at offset 3 of a request frame.
        /// </summary>
        const byte CMD_SYS_HWVERSION = 0x51;
        const byte CMD_SYS_BUZZER = 0x52;
        const byte CMD_SYS_LED = 0x53;
        const byte CMD_SYS_ANT = 0x54;

        const byte CMD_HITAGS_READFDXB = 0x56;
        const byte CMD_HITAGS_GETID = 0x57;
        const byte CMD_HITAGS_REQUEST = 0x58;
        const byte CMD_HITAGS_SELECT = 0x59;
        const byte CMD_HITAGS_READPAGE = 0x5A;
        const byte CMD_HITAGS_WRITEPAGE = 0x5B;
        const byte CMD_HITAGS_QUIET = 0x5C;
        const byte CMD_HITAGS_FMT2FDXB = 0x5D;
        const byte CMD_HITAGS_FMT2ID = 0x5E;
        const byte CMD_HITAGS_LOCKPAGE = 0x60;
     
        SerialPort port;



        public Comm()
        {
            port = new SerialPort();
        }

        /// <summary>
        /// Applies all settings before Open because the port is opened only once they are in place;
        /// any exception from a setter or from Open is printed and turned into ERR_TIMEOUT instead
        /// of being thrown.
        /// </summary>
        public int openPort(string portName, int baudrate, byte dataBits, Parity parity, StopBits stopBits)
        {
            try
            {
                port.PortName = portName;
                port.BaudRate = baudrate;
                port.DataBits = dataBits;
                port.Parity = parity;
                port.StopBits = stopBits;

                port.Open();

                return 0;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);

                return ERR_TIMEOUT;
            }
        }

        public void closePort()
        {
            // Checking IsOpen lets this be called on a port that was never opened or is already
            // closed.
            if (port.IsOpen)
            {
                port.Close();
            }
        }

        /// <summary>
        /// XORs data[start] through data[end - 1]. For example, bytes 00 02 52 0A give 0x5A.
        /// </summary>
        private byte makeCRC(Byte[] data, int start, int end)
        {
            byte temp = 0;

            for (int i = start; i < end; i++)
            {
                temp = (byte)(temp ^ data[i]);
            }

            return temp;
        }

        /// <summary>
        /// Set by Timer_Elapsed and read by the receive loop in optFunction; it is reset before
        /// each wait.
        /// </summary>
        private bool isTimeout;

        /// <summary>
        /// Raised by a System.Timers.Timer on a thread-pool thread, so it only flips the flag and
        /// the polling loop notices the change on its next pass.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            isTimeout = true;
        }


        /// <summary>
        /// Sends cmd with inLen payload bytes and waits up to about 1.5 s for one reply frame. On
        /// success it copies the reply's data into outData and returns 0. On a nonzero status byte
        /// it puts that reply's first data byte into outData[0] and returns ERR_ACK. inData may be
        /// null when inLen is 0, because the copy loop then never runs.
        /// </summary>
        private int optFunction(byte cmd, Byte[] inData, int inLen,
            Byte[] outData,  out int outLen)
        {
            Byte[] buf = new Byte[BUFFER_SIZE];
            Byte[] rcvBuf = new Byte[BUFFER_SIZE];

            int i, rcvCnt;

            buf[0] = STX;
            buf[1] = 0; //id
            // The length byte counts the command byte plus the payload. For a 1-byte payload it is
            // 2.
            buf[2] = (byte)((inLen + 1) & 0xff); //len
            buf[3] = cmd;

            for (i = 0; i < inLen; i++)
            {
                buf[4 + i] = inData[i];
            }

            // The checksum covers the id, length, command and payload bytes but not STX. For a
            // buzzer request with payload 0A, the frame is AA 00 02 52 0A 5A BB, which is 6 +
            // inLen = 7 bytes.
            buf[4 + inLen] = makeCRC(buf, 1, 4 + inLen);
            buf[5 + inLen] = ETX;

            // Drops leftover bytes from earlier traffic so that rcvBuf[0] lines up with the start
            // of this reply.
            port.DiscardInBuffer();

            port.Write(buf, 0, 6 + inLen);

            // Prints the sent frame as hex to the console.
            string strTxBuf = ">>";

            for (i = 0; i < 6 + inLen; i++)
            {
                strTxBuf += String.Format("{0:X2} ", buf[i]);
            }

            System.Console.WriteLine(strTxBuf);

            // One-shot 1500 ms deadline for the whole reply. It is disposed once the loop ends.
            System.Timers.Timer t = new System.Timers.Timer(1500);
            t.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            t.AutoReset = false;//不自动
            t.Enabled = true;//是否执行System.Timers.Timer.Elapsed事件

            isTimeout = false;

            rcvCnt = 0;

            int bufLen = 0;
            int frameLen = 0;

            // Polls every 100 ms, so there are at most about 15 passes before the timer ends the
            // wait.
            while (!isTimeout)
            {
                bufLen = port.BytesToRead;

                if (bufLen > 0)
                {
                    try
                    {
                        // Limits each read to the space left in rcvBuf.
                        int readLen = Math.Min(bufLen, BUFFER_SIZE - rcvCnt);
                        rcvCnt += port.Read(rcvBuf, rcvCnt, readLen);

                        if (frameLen == 0 && rcvCnt >= 3)
                        {
                            // A reply is STX, id, length, then length bytes, then CRC and ETX, so
                            // the whole frame is length + 5. A length of 1 gives a 6-byte frame.
                            frameLen = rcvBuf[2] + 5;
                        }

                        // Stops as soon as the whole frame is in; any extra bytes beyond frameLen
                        // are ignored.
                        if (frameLen > 0 && rcvCnt >= frameLen)
                        {
                            break;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                Thread.Sleep(100);
            }

            t.Dispose();

            // Fewer than 5 received bytes is reported as a timeout. A longer but broken or
            // incomplete reply is reported as ERR_FORMAT instead.
            if (rcvCnt >= 5)
            {
                string strRxBuf = "<<";

                for (i = 0; i < rcvCnt; i++)
                {
                    strRxBuf += String.Format("{0:X2} ", rcvBuf[i]);
                }

                System.Console.WriteLine(strRxBuf);

                // The XOR runs through the received CRC byte itself, so it is 0 exactly when the
                // checksum matches. For AA 00 01 00 01 BB: 00^01^00^01 = 0.
                byte crc = makeCRC(rcvBuf, 1, frameLen - 1);

                // Requires a 6-byte minimum frame (room for a status byte), correct framing bytes
                // and a whole frame received.
                if (rcvBuf[0] == STX && frameLen >= 6 && frameLen <= rcvCnt
                    && rcvBuf[frameLen - 1] == ETX && crc == 0)
                {
                    // Offset 3 of a reply is a status byte; 0 means the reader carried out the
                    // command.
                    if (rcvBuf[3] == 0)
                    {
                        // Data length is the length byte minus the status byte. A length of 5
                        // gives frameLen 10 and outLen 4, copied from offset 4.
                        outLen = frameLen - 6;

                        if (frameLen > 0)
                        {
                            Array.Copy(rcvBuf, 4, outData, 0, outLen);
                        }

                        return 0;
                    }
                    else
                    {
                        // On failure the byte after the status is handed back as the reader's
                        // error code.
                        outLen = 1;
                        outData[0] = rcvBuf[4];

                        return ERR_ACK;
                    }
                }
                else
                {
                    outLen = 0;
                    return ERR_FORMAT;
                }
            }
            else

            {
                outLen = 0;
                return ERR_TIMEOUT;
            }

        }

        /// <summary>
        /// Fetches the reader's version bytes into version, which must hold the returned count.
        /// versionLen stays 0 unless the call succeeds with data.
        /// </summary>
        public int Sys_GetHWVersion(Byte[] version, out int versionLen,
            out Byte errCode)
        {
            Byte[] tmp = new Byte[BUFFER_SIZE];

            versionLen = 0;
            errCode = 0;

            int nLen = 0;
            int opRet = this.optFunction(CMD_SYS_HWVERSION, null, 0, tmp, out nLen);

            if (opRet == ERR_ACK)
            {
                errCode = tmp[0];
            }
            else if (opRet == 0 && nLen > 0)
            {
                versionLen = nLen;
                Array.Copy(tmp, version, versionLen);
            }

            return opRet;
        }

        /// <summary>
        /// Sends a single duration byte; only a status comes back, so only errCode is filled.
        /// </summary>
        public int Sys_SetBuzzer(byte ms, out Byte errCode)
        {
            Byte[] inData = new Byte[1];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            inData[0] = ms;

            int nLen = 0;
            int opRet = this.optFunction(CMD_SYS_BUZZER, inData, inData.Length, tmp, out nLen);

            if (opRet == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return opRet;
        }

        /// <summary>
        /// Sends two bytes, number then ms.
        /// </summary>
        public int Sys_SetLed(byte number, byte ms, out Byte errCode)
        {
            Byte[] in_data = new Byte[2];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            in_data[0] = number;
            in_data[1] = ms;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_SYS_LED, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }

        /// <summary>
        /// Sends the one-byte action and reports only the status.
        /// </summary>
        public int Sys_SetAnt(byte action, out Byte errCode)
        {
            Byte[] in_data = new Byte[1];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            in_data[0] = action;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_SYS_ANT, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }

        /// <summary>
        /// Copies the returned UID into uid. uid must be large enough for uidLen, which stays 0 on
        /// error or when the reply has no data.
        /// </summary>
        public int HitagS_Request(byte[] uid, out int uidLen, out Byte errCode)
        {
            Byte[] tmp = new Byte[BUFFER_SIZE];

            uidLen = 0;
            errCode = 0;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_REQUEST, null, 0, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }
            else if (op_ret == 0 && nLen > 0)
            {
                uidLen = nLen;
                Array.Copy(tmp, uid, uidLen);
            }

            return op_ret;
        }

        /// <summary>
        /// Sends the first uidLen bytes of uid as the payload and returns the reply data in
        /// recvBuf.
        /// </summary>
        public int HitagS_Select(Byte[] uid, int uidLen, Byte[] recvBuf, out int recvLen, out Byte errCode)
        {
            Byte[] in_data = new Byte[uidLen];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            recvLen = 0;
            errCode = 0;

            for (int i = 0; i < uidLen; i++)
            {
                in_data[i] = uid[i];
            }

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_SELECT, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }
            else if (op_ret == 0 && nLen > 0)
            {
                recvLen = nLen;
                Array.Copy(tmp, recvBuf, recvLen);
            }

            return op_ret;
        }

        /// <summary>
        /// Payload is just the page number; the page contents come back in recvBuf.
        /// </summary>
        public int HitagS_ReadPage(byte pageNum, Byte[] recvBuf, out int recvLen, out Byte errCode)
        {
            Byte[] in_data = new Byte[1];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            recvLen = 0;
            errCode = 0;

            in_data[0] = pageNum;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_READPAGE, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }
            else if (op_ret == 0 && nLen > 0)
            {
                recvLen = nLen;
                Array.Copy(tmp, recvBuf, recvLen);
            }

            return op_ret;
        }

        /// <summary>
        /// Payload is the page number followed by pageDataLen bytes of pageData, so inLen is
        /// pageDataLen + 1.
        /// </summary>
        public int HitagS_WritePage(byte pageNum, Byte[] pageData, int pageDataLen, out Byte errCode)
        {
            Byte[] in_data = new Byte[pageDataLen + 1];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            in_data[0] = pageNum;
            for (int i = 0; i < pageDataLen; i++)
            {
                in_data[1 + i] = pageData[i];
            }

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_WRITEPAGE, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }

        /// <summary>
        /// Sends one parameter byte; the reply carries only a status.
        /// </summary>
        public int HitagS_LockPage(byte pageParam, out Byte errCode)
        {
            Byte[] in_data = new Byte[1];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            in_data[0] = pageParam;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_LOCKPAGE, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }

        /// <summary>
        /// Sends the command with no payload.
        /// </summary>
        public int HitagS_Quiet(out Byte errCode)
        {
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_QUIET, null, 0, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }

        /// <summary>
        /// Same flow as HitagS_Request but with the READFDXB command; the returned bytes go into
        /// uid.
        /// </summary>
        public int HitagS_GetFDX_B(Byte[] uid, out int uidLen, out Byte errCode)
        {
            Byte[] tmp = new Byte[BUFFER_SIZE];

            uidLen = 0;
            errCode = 0;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_READFDXB, null, 0, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }
            else if (op_ret == 0 && nLen > 0)
            {
                uidLen = nLen;
                Array.Copy(tmp, uid, uidLen);
            }

            return op_ret;
        }

        /// <summary>
        /// Builds a fixed 13-byte payload: lockFlag, 5 national bytes, 2 country bytes, dataFlag,
        /// animalFlag, then 3 userData bytes. Array.Copy throws if national, country or userData is
        /// shorter than its slice.
        /// </summary>
        public int HitagS_HitagS2FDXB(byte lockFlag, Byte[] national, Byte[] country, byte dataFlag, byte animalFlag,
        Byte[] userData, out Byte errCode)
        {
            Byte[] in_data = new Byte[13];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            in_data[0] = lockFlag;
            Array.Copy(national, 0, in_data, 1, 5);
            Array.Copy(country, 0, in_data, 6, 2);
            in_data[8] = dataFlag;
            in_data[9] = animalFlag;
            Array.Copy(userData, 0, in_data, 10, 3);

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_FMT2FDXB, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }

        /// <summary>
        /// Payload is lockFlag followed by the first idLen bytes of id.
        /// </summary>
        public int HitagS_HitagS2ID(byte lockFlag, Byte[] id, int idLen, out Byte errCode)
        {
            Byte[] in_data = new Byte[idLen + 1];
            Byte[] tmp = new Byte[BUFFER_SIZE];

            errCode = 0;

            in_data[0] = lockFlag;
            for (int i = 0; i < idLen; i++)
            {
                in_data[i + 1] = id[i];
            }

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_FMT2ID, in_data, in_data.Length, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }

            return op_ret;
        }


        /// <summary>
        /// Uses the GETID command with no payload and copies any returned bytes into uid.
        /// </summary>
        public int ID_GetId(Byte[] uid, out int uidLen, out Byte errCode)
        {
            Byte[] tmp = new Byte[BUFFER_SIZE];

            uidLen = 0;
            errCode = 0;

            int nLen = 0;
            int op_ret = this.optFunction(CMD_HITAGS_GETID, null, 0, tmp, out nLen);

            if (op_ret == ERR_ACK)
            {
                errCode = tmp[0];
            }
            else if (op_ret == 0 && nLen > 0)
            {
                uidLen = nLen;
                Array.Copy(tmp, uid, uidLen);
            }

            return op_ret;
        }
    }
}
