/*
 * Ring buffer of received bytes whose read and write indexes wrap to 0 after the last slot; Read
 * equal to Write means empty.
 */
namespace com.tornerio
{
    public class RxBuffer
    {
        private int Read;
        private int Write;
        private int RxSize;
        private byte[] buffer;

        public RxBuffer(int SIZE)
        {
            Read = Write = 0;
            RxSize = SIZE;
            buffer = new byte[RxSize];
        }

        /// <summary>
        /// Empty isn't checked here, so callers test IsEmpty first.
        /// </summary>
        public byte GetByte()
        {
            lock (this)
            {
                var ret = buffer[Read++];
                if (Read > RxSize - 1)
                    Read = 0;
                return ret;
            }
        }

        public void PutByte(byte ch)
        {
            lock (this)
            {
                // Full isn't checked: when Write catches up with Read the buffer reads as empty
                // and the unread bytes are lost.
                buffer[Write++] = ch;
                if (Write > RxSize - 1)
                    Write = 0;
            }
        }

        public void Clear()
        {
            lock (this)
            {
                Write = Read = 0;
            }
        }

        public bool IsEmpty()
        {
            return Read == Write;
        }
    }
}
