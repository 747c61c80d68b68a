/*
 * Wraps a serial port for polled reads with a timeout. Open creates and opens the port. Read loops
 * on IsEmpty, which refills the RxBuffer ring from the port only when the ring is empty, and then
 * takes bytes with GetByte. Clear empties both the driver's buffer and the ring.
 */
using System;
using System.IO.Ports;

namespace com.tornerio
{
    /// <summary>
    /// A serial port whose received bytes pass through an RxBuffer. The buffer is filled from the
    /// port whenever it is found empty, so nothing waits for SerialPort.DataReceived.
    /// </summary>
    public class ComPort
    {
        private const int RxSize = 0x10000;
        private SerialPort serialPort;
        private RxBuffer rxBuffer = new RxBuffer(RxSize);
        // One slot less than the ring, which reads as empty when full.
        private byte[] fillBuffer = new byte[RxSize - 1];

        public bool Open(string port, int baudrate, Parity parity, int dataBits, StopBits stopBits)
        {
            try
            {
                serialPort = new SerialPort(port, baudrate, parity, dataBits, stopBits);
                serialPort.Open();
                rxBuffer.Clear();
                return true;
            }
            catch (Exception)
            {
                // A failed Open leaves serialPort null, so IsOpened reports false.
                serialPort = null;
                return false;
            }
        }

        //返回写入的字节数
        public int Write(byte[] buffer, int offset, int count)
        {
            try
            {
                serialPort.Write(buffer, offset, count);
                return count;
            }
            catch (Exception)
            {
                // Any write failure, including on a port that never opened, gives 0 instead of an
                // exception.
                return 0;
            }
        }

        //在timeout毫秒内读取,返回读到的字节数
        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            int n = 0;
            var dt = DateTime.Now;
            // The timeout spans the whole call, not each byte. With timeout 100 and only 5 bytes
            // arriving, Read returns 5 after about 100 ms.
            while (n < count && DateTime.Now.Subtract(dt).TotalMilliseconds <= timeout)
            {
                if (IsEmpty())
                {
                    DateUtils.WaitMs(1);
                    continue;
                }
                buffer[offset + n++] = GetByte();
            }
            return n;
        }

        //丢弃未读的数据
        public void Clear()
        {
            if (IsOpened())
                serialPort.DiscardInBuffer();
            rxBuffer.Clear();
        }

        public bool IsEmpty()
        {
            if (rxBuffer.IsEmpty() && IsOpened())
            {
                // The ring is empty at this point, so up to fillBuffer.Length (65535) bytes fit
                // without overrunning it.
                int count = Math.Min(serialPort.BytesToRead, fillBuffer.Length);
                if (count > 0)
                {
                    // SerialPort.Read may return fewer bytes than asked for, so only the returned
                    // count is copied into the ring.
                    count = serialPort.Read(fillBuffer, 0, count);
                    for (int i = 0; i < count; i++)
                        rxBuffer.PutByte(fillBuffer[i]);
                }
            }
            return rxBuffer.IsEmpty();
        }

        public byte GetByte()
        {
            return rxBuffer.GetByte();
        }

        public bool IsOpened()
        {
            return serialPort != null && serialPort.IsOpen;
        }

        public void Close()
        {
            if (serialPort != null)
                serialPort.Close();
        }
    }
}
