/*
 * Frames commands for a device on a ComPort and exchanges them as request and reply pairs. Each
 * frame is a 12-byte header (two marker bytes from HeaderOut, a 16-bit cmd, a 32-bit para, a
 * 16-bit payload length and two XOR checksums) followed by the payload. Replies are read byte by
 * byte into a shared ProtocolHandler, which reports cmd and para once a whole valid frame has
 * arrived; a reply counts when both equal the request's. The batch ProtoPackage sends several
 * frames before waiting, and DownloadData and UploadData move large blocks by repeating such
 * batches with stepped para values.
 */
using System;

namespace com.tornerio
{
    public class Protocol
    {
        /// <summary>
        /// Parser shared by every exchange. Its 4096-byte buffer caps any reply payload at 4084
        /// bytes.
        /// </summary>
        private ProtocolHandler KCBuffer;    //用于接收的处理对象
        private ComPort comPort;              //用于通讯的端口
        public delegate void MessageDelegate(string msg);
        public delegate void ProgressDelegate(int handled, int total);
        private MessageDelegate FuncMessage;
        private ProgressDelegate FuncProgress;


        /// <summary>
        /// comPort may be null; the port wrappers below then report 0 bytes and an empty, closed
        /// port, so every exchange returns false.
        /// </summary>
        public Protocol(ComPort comPort, int HeaderOut, int HeaderIn)
        {
            this.comPort = comPort;
            KCBuffer = new ProtocolHandler(HeaderOut, HeaderIn, 4096);
        }

        //写入数据
        public int Write(byte[] buffer, int offset, int count)
        {
            if (comPort != null)
                return comPort.Write(buffer, offset, count);
            return 0;
        }

        //读取数据
        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            if (comPort != null)
                return comPort.Read(buffer, offset, count, timeout);
            return 0;
        }

        //清空接收缓冲区
        public void ClrRec()
        {
            if (comPort != null)
            {
                comPort.Clear();
            }
        }

        //端口是否有数据
        public bool IsEmpty()
        {
            if (comPort == null)
                return true;
            return comPort.IsEmpty();
        }

        //获取一个端口上接收的数据
        public byte GetByte()
        {
            if (comPort != null)
                return comPort.GetByte();
            return 0;
        }

        //端口是否打开
        public bool IsOpened()
        {
            return (comPort != null && comPort.IsOpened());
        }

        /// <summary>
        /// Sends one request and waits for its reply, making up to three attempts, with the timeout
        /// in milliseconds applied to each attempt. A closed port or a short write ends it at once
        /// with false; on success reclen and precbuf hold the reply payload.
        /// </summary>
        public bool ProtoPackage(int cmd, int para, int sendlen, byte[] psendbuf, out int reclen, byte[] precbuf, int timeout)
        {
            bool bret = false;

            var header = new byte[12];

            byte hh, ll;

            // The marker goes high byte first, while cmd, para and sendlen go low byte first: for
            // HeaderOut 0x55AA and cmd 0x0102 the frame starts 55 AA 02 01. Only the low 16 bits
            // of cmd and sendlen are sent.
            hh = (byte)((KCBuffer.HeaderOut >> 8) & 0xFF);
            ll = (byte)((KCBuffer.HeaderOut >> 0) & 0xFF);

            header[0] = hh;
            header[1] = ll;
            header[2] = (byte)((cmd >> 0) & 0xFF);
            header[3] = (byte)((cmd >> 8) & 0xFF);

            header[4] = (byte)((para >> 0) & 0xFF);
            header[5] = (byte)((para >> 8) & 0xFF);
            header[6] = (byte)((para >> 16) & 0xFF);
            header[7] = (byte)((para >> 24) & 0xFF);

            header[8] = (byte)((sendlen >> 0) & 0xFF);
            header[9] = (byte)((sendlen >> 8) & 0xFF);

            header[10] = 0x00;	//头校验码
            header[11] = 0x00;	//数据校验码
            int i;

            // Byte 10 is the XOR of bytes 0-9 and byte 11 the XOR of the payload; ProtocolHandler
            // recomputes both and drops a frame if either differs. psendbuf must hold at least
            // sendlen bytes.
            for (i = 0; i < 10; i++)
                header[10] ^= header[i];

            for (i = 0; i < sendlen; i++)
                header[11] ^= psendbuf[i];

            reclen = 0;

            int try_cnt = 3;
            while (try_cnt-- > 0)
            {
                // Drops any half-parsed frame and stale received bytes, so the reply matched below
                // belongs to this attempt's request.
                KCBuffer.Count = 0;

                ClrRec();
                if (!IsOpened())
                {
                    bret = false;
                    break;
                }
                if (Write(header, 0, 12) != 12)
                {
                    bret = false;
                    break;
                }

                if (sendlen > 0)
                {
                    if (Write(psendbuf, 0, sendlen) != sendlen)
                    {
                        bret = false;
                        break;
                    }
                }

                var dt = System.DateTime.Now;
                bool received = false;
                while (true)
                {
                    // The deadline is tested before every byte, so steady traffic that never
                    // matches still ends the attempt on time.
                    if (System.DateTime.Now.Subtract(dt).TotalMilliseconds > timeout)
                        break;
                    if (IsEmpty())
                    {
                        DateUtils.WaitMs(10);
                        continue;
                    }
                    var ch = GetByte();
                    // The parser sets cmd and para only on the byte that completes a valid frame
                    // and clears them on the next byte, so the match must be tested right after
                    // each byte.
                    KCBuffer.HandleByte(ch);
                    if ((KCBuffer.GetCmd() == cmd)
                        && (KCBuffer.GetPara() == para))
                    {
                        received = true;
                        break;
                    }
                }
                if (!received)
                    continue;
                // Bytes 8-9 carry the reply's payload length low byte first; it is cut to fit
                // precbuf and the parser buffer, e.g. a declared 300 with a 256-byte precbuf
                // copies 256.
                reclen = KCBuffer.Buffer[8] + KCBuffer.Buffer[9] * 256;
                reclen = Math.Min(reclen, Math.Min(precbuf.Length, KCBuffer.Buffer.Length - 12));
                Array.Copy(KCBuffer.Buffer, 12, precbuf, 0, reclen);
                return true;
            }
            return bret;
        }

        /// <summary>
        /// Builds the same frame as ProtoPackage with an explicit marker and returns header and
        /// payload in one array of 12 + sendlen bytes, touching no port; sendlen 0 yields just the
        /// header.
        /// </summary>
        public static byte[] GenerateProtoPackage(int header, int cmd, int para, int sendlen, byte[] psendbuf)
        {
            var header_ = new byte[12];

            byte hh, ll;

            hh = (byte)((header >> 8) & 0xFF);
            ll = (byte)((header >> 0) & 0xFF);

            header_[0] = hh;
            header_[1] = ll;
            header_[2] = (byte)((cmd >> 0) & 0xFF);
            header_[3] = (byte)((cmd >> 8) & 0xFF);

            header_[4] = (byte)((para >> 0) & 0xFF);
            header_[5] = (byte)((para >> 8) & 0xFF);
            header_[6] = (byte)((para >> 16) & 0xFF);
            header_[7] = (byte)((para >> 24) & 0xFF);

            header_[8] = (byte)((sendlen >> 0) & 0xFF);
            header_[9] = (byte)((sendlen >> 8) & 0xFF);

            header_[10] = 0x00;	//头校验码
            header_[11] = 0x00;	//数据校验码
            int i;

            for (i = 0; i < 10; i++)
                header_[10] ^= header_[i];

            for (i = 0; i < sendlen; i++)
                header_[11] ^= psendbuf[i];

            var ret = new byte[12 + sendlen];
            Array.Copy(header_, ret, 12);
            if (sendlen > 0)
                Array.Copy(psendbuf, 0, ret, 12, sendlen);

            return ret;
        }

        /// <summary>
        /// Sends channel requests back to back, then waits until each has its reply, retrying the
        /// whole batch up to three times on timeout. The mask table gives one bit per channel, so
        /// at most eight fit. A write failure returns false at once.
        /// </summary>
        public bool ProtoPackage(int[] cmd, int[] para, int[] sendlen, byte[][] psendbuf, int[] reclen, byte[][] precbuf, int timeout, int channel)
        {
            bool bret = false;
            int i, k;

            var mask = new byte[] { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };

            var sendBuffer = new byte[channel][];

            for (i = 0; i < channel; i++)
                sendBuffer[i] = new byte[12];

            byte hh, ll;

            hh = (byte)((KCBuffer.HeaderOut >> 8) & 0xFF);
            ll = (byte)((KCBuffer.HeaderOut >> 0) & 0xFF);

            for (i = 0; i < channel; i++)
            {
                sendBuffer[i][0] = hh;
                sendBuffer[i][1] = ll;
                sendBuffer[i][2] = (byte)((cmd[i] >> 0) & 0xFF);
                sendBuffer[i][3] = (byte)((cmd[i] >> 8) & 0xFF);

                sendBuffer[i][4] = (byte)((para[i] >> 0) & 0xFF);
                sendBuffer[i][5] = (byte)((para[i] >> 8) & 0xFF);
                sendBuffer[i][6] = (byte)((para[i] >> 16) & 0xFF);
                sendBuffer[i][7] = (byte)((para[i] >> 24) & 0xFF);

                sendBuffer[i][8] = (byte)((sendlen[i] >> 0) & 0xFF);
                sendBuffer[i][9] = (byte)((sendlen[i] >> 8) & 0xFF);

                sendBuffer[i][10] = 0x00;	//头校验码
                sendBuffer[i][11] = 0x00;	//数据校验码

                for (k = 0; k < 10; k++)
                    sendBuffer[i][10] ^= sendBuffer[i][k];

                for (k = 0; k < sendlen[i]; k++)
                    sendBuffer[i][11] ^= psendbuf[i][k];

                reclen[i] = 0;
                // Results are cleared once here, not per attempt; a later attempt's replies
                // overwrite earlier ones.
                DataUtils.BytesArrayFill(precbuf[i], 0, precbuf[i].Length, 0);
            }
            int try_cnt = 3;
            while (try_cnt-- > 0)
            {
                KCBuffer.Count = 0;
                ClrRec();
                for (i = 0; i < channel; i++)
                {
                    //发送命令头
                    if (this.Write(sendBuffer[i], 0, 12) != 12)
                    {
                        bret = false;
                        return bret;
                    }
                    //发送数据
                    if (sendlen[i] > 0)
                    {
                        if (this.Write(psendbuf[i], 0, sendlen[i]) != sendlen[i])
                        {
                            bret = false;
                            return bret;
                        }
                    }
                }
                uint received = 0;
                uint mask_task = 0;

                // mask_task has one bit per channel, e.g. 0x07 for three; the wait ends when
                // received equals it.
                for (i = 0; i < channel; i++)
                    mask_task |= mask[i];

                bool timedOut = false;
                var dt = System.DateTime.Now;
                while (true)
                {
                    if (IsEmpty())
                    {
                        // Unlike the single-request version, the deadline is tested only while no
                        // byte is waiting, so steady incoming traffic keeps this loop reading.
                        if (System.DateTime.Now.Subtract(dt).TotalMilliseconds > timeout)
                        {
                            timedOut = true;
                            break;
                        }
                        DateUtils.WaitMs(10);
                        continue;
                    }

                    var ch = GetByte();
                    KCBuffer.HandleByte(ch);

                    // A completed reply fills only the first channel whose cmd and para match, so
                    // two channels with the same pair leave the later bit unset until timeout.
                    for (i = 0; i < channel; i++)
                    {
                        if ((KCBuffer.GetCmd() == cmd[i])
                            && (KCBuffer.GetPara() == para[i]))
                        {
                            received |= mask[i];
                            reclen[i] = KCBuffer.Buffer[8] + (KCBuffer.Buffer[9] << 8);
                            reclen[i] = Math.Min(reclen[i], Math.Min(precbuf[i].Length, KCBuffer.Buffer.Length - 12));
                            Array.Copy(KCBuffer.Buffer, 12, precbuf[i], 0, reclen[i]);
                            break;
                        }
                    }
                    if (received == mask_task)
                        break;
                }
                if (timedOut)
                    continue;
                bret = true;
                break;
            }
            return bret;
        }

        /// <summary>
        /// Sends buflen bytes of buf in packagesize chunks, up to channel chunks per batch, giving
        /// chunk k para _para + k * paraincrement and carrying para on across batches. Each chunk
        /// goes out as a full packagesize frame, the last one padded with 0xFF. Returns false if a
        /// batch fails or buflen is not positive.
        /// </summary>
        public bool DownloadData(int _cmd, int _para, int buflen, byte[] buf, int packagesize, int paraincrement, int channel, out bool breakout)
        {
            int k;
            bool bret = false;
            breakout = false;

            int left;
            var cmds = new int[channel];
            var paras = new int[channel];
            var sendlens = new int[channel];
            var sendbufs = new byte[channel][];
            for (k = 0; k < channel; k++)
                sendbufs[k] = new byte[packagesize];
            var reclens = new int[channel];
            var recbufs = new byte[channel][];
            for (k = 0; k < channel; k++)
                recbufs[k] = new byte[packagesize];

            // left counts the bytes not yet sent.
            left = buflen;

            while (left > 0)
            {
                if (breakout)
                {
                    bret = false;
                    break;
                }

                for (k = 0; k < channel; k++)
                    DataUtils.BytesArrayFill(sendbufs[k], 0, packagesize, 0xFF);
                int subtask = 0;
                for (k = 0; k < channel; k++)
                {
                    cmds[k] = _cmd;
                    paras[k] = _para;
                    paras[k] += k * paraincrement;
                    sendlens[k] = packagesize;
                    // t is chunk k's offset in buf. With buflen 1000, packagesize 256 and channel
                    // 2, the first batch sends offsets 0 and 256, the second 512 and 768, where
                    // 768 copies the last 232 bytes.
                    var t = buflen - left + k * packagesize;
                    if (t <= buflen - 1)
                    {
                        if (t + packagesize > buflen - 1)
                            Array.Copy(buf, t, sendbufs[k], 0, buflen - t);
                        else
                            Array.Copy(buf, t, sendbufs[k], 0, packagesize);
                        // Offsets grow with k, so the counted chunks are always the first ones,
                        // and ProtoPackage, given subtask as its channel count, sends only those;
                        // subtask is at least 1 while left is positive.
                        subtask++;
                    }
                }
                // Each batch waits 4000 ms plus 1000 ms per chunk, e.g. 6000 ms for two.
                if (!ProtoPackage(cmds, paras, sendlens, sendbufs, reclens, recbufs, 4000 + 1000 * subtask, subtask))
                {
                    bret = false;
                    break;
                }
                bret = true;
                _para += subtask * paraincrement;
                // Clamped so left lands on 0; in the example the second batch covers 512 with 488
                // left.
                if (left > subtask * packagesize)
                    left -= subtask * packagesize;
                else
                    left = 0;
            }

            return bret;
        }

        /// <summary>
        /// Reads data by sending header-only requests for consecutive paras, up to channel per
        /// batch, and appends each reply payload to recbuf. Returns true when _para reaches
        /// maxpara, recbuflen reaches maxreclen or a reply comes back empty, and false when a batch
        /// fails. Each reply lands in a 256-byte per-channel buffer.
        /// </summary>
        public bool UploadData(int _cmd, int _para, out int recbuflen, byte[] recbuf, int paraincrement, int channel, out bool breakout, int maxpara, int maxreclen)
        {
            int i;
            bool bret = false;
            breakout = false;

            int sendlen = 0;
            int recbufsize = 256;

            recbuflen = 0;

            var cmds = new int[channel];
            var paras = new int[channel];
            var sendlens = new int[channel];
            var sendbufs = new byte[channel][];
            for (i = 0; i < channel; i++)
                sendbufs[i] = new byte[sendlen];
            var reclens = new int[channel];
            var recbufs = new byte[channel][];
            for (i = 0; i < channel; i++)
                recbufs[i] = new byte[recbufsize];

            while (true)
            {
                if (breakout)
                {
                    bret = false;
                    break;
                }

                if ((_para >= maxpara) || (recbuflen >= maxreclen))
                {
                    bret = true;
                    break;
                }

                int subtask = 0;

                for (i = 0; i < channel; i++)
                {
                    cmds[i] = _cmd;
                    paras[i] = _para;
                    paras[i] += i * paraincrement;
                    sendlens[i] = sendlen;

                    // Counts channels whose 256-byte slot would start below maxreclen: with
                    // recbuflen 0, maxreclen 600 and channel 4, slots start at 0, 256 and 512, so
                    // subtask is 3.
                    if (recbuflen + recbufsize * i < maxreclen)
                        subtask++;
                }

                // Each batch waits 1000 ms plus 100 ms per request.
                if (!ProtoPackage(cmds, paras, sendlens, sendbufs, reclens, recbufs, 1000 + 100 * subtask, subtask))
                {
                    bret = false;
                    break;
                }
                bret = true;
                for (i = 0; i < subtask; i++)
                {
                    // An empty payload ends the read; replies from lower channels in this batch
                    // are already appended.
                    if (reclens[i] == 0)
                    {
                        bret = true;
                        return bret;
                    }

                    // Copies are cut to the space left in recbuf, so recbuflen never passes
                    // recbuf.Length.
                    int copylen = Math.Min(reclens[i], Math.Max(0, recbuf.Length - recbuflen));
                    Array.Copy(recbufs[i], 0, recbuf, recbuflen, copylen);

                    recbuflen += copylen;
                }
                // para advances by the frames sent, so the next round asks for the channels left out.
                _para += subtask * paraincrement;
            }
            return bret;
        }

        public void SetCallback(MessageDelegate messageDelegate, ProgressDelegate progressDelegate)
        {
            FuncMessage = messageDelegate;
            FuncProgress = progressDelegate;
        }
    }
}
