/*
 * Reassembles frames from a byte stream one byte at a time and keeps the cmd and para of the last
 * frame whose checksums held. A frame starts with the two HeaderIn bytes, high byte first, and its
 * total length is header bytes 8-9 plus 12.
 */
using System;

namespace com.tornerio
{
    class ProtocolHandler
    {
        private int MaxSize;
        private int KcCmd;
        private int KcPara;
        public int Count;
        public byte[] Buffer;

        public int HeaderOut;
        public int HeaderIn;

        public ProtocolHandler(int HeaderOut, int HeaderIn, int MaxSize)
        {
            this.HeaderOut = HeaderOut;
            this.HeaderIn = HeaderIn;
            Count = KcCmd = KcPara = 0;
            this.MaxSize = MaxSize;
            Buffer = new byte[MaxSize];
        }

        /// <summary>
        /// A frame must start with the high marker byte, and parsing restarts if the second stored
        /// byte isn't the low marker. Once Count reaches the frame length, both XOR checksums are
        /// checked, cmd and para are set only if both match, and Count returns to 0. Once Count
        /// reaches MaxSize the next byte resets it, so longer frames never complete.
        /// </summary>
        public void HandleByte(byte ch)
        {
            byte hh = (byte)((HeaderIn >> 8) & 0xFF);
            byte ll = (byte)((HeaderIn >> 0) & 0xFF);
            if (Count == 0)
            {
                if (ch == hh)
                {
                    Buffer[0] = hh;
                    Count = 1;
                }
                KcCmd = KcPara = 0x00;
                return;
            }
            byte headchk, datachk;
            int i, framelen;

            if (Count >= MaxSize)
                Count = 0;
            else
                Buffer[Count++] = ch;

            if (Buffer[1] != ll)
                Count = 0;
            if (Count >= 12)
            {
                framelen = (Buffer[8] & 0xFF) + ((Buffer[9] & 0xFF) << 8) + 12;
                if (Count >= framelen)
                {
                    headchk = datachk = 0x00;
                    for (i = 0; i < 10; i++)
                        headchk ^= Buffer[i];
                    for (i = 12; i < Count; i++)
                        datachk ^= Buffer[i];

                    if ((headchk == Buffer[10]) && (datachk == Buffer[11]))
                    {
                        KcCmd = (((Buffer[2] & 0xff) | ((Buffer[3] << 8) & 0xff00)));
                        KcPara = (int)(((Buffer[4] & 0xff) | ((Buffer[5] << 8) & 0xff00)
                                    | ((Buffer[6] << 16) & 0xff0000)
                                    | ((Buffer[7] << 24) & 0xff000000)));
                    }
                    Count = 0;
                }
            }
        }

        public int GetCmd()
        {
            return KcCmd;
        }

        public int GetPara()
        {
            return KcPara;
        }
    }
}
