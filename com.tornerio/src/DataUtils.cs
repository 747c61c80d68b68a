/*
 * Byte-array helpers that fill a range with one value or join several arrays into one.
 */
using System;

namespace com.tornerio
{
    public class DataUtils
    {
        public static void BytesArrayFill(byte[] array, int offset, int count, byte value)
        {
            // Writes indices offset through offset+count-1, so a count of 0 writes nothing.
            for (int i = offset; i < offset + count; i++)
                array[i] = value;
        }

        /// <summary>
        /// The arrays joined in order.
        /// </summary>
        public static byte[] ArraysToBytes(params byte[][] arrays)
        {
            // Sizes the result first, then copies each array at the running offset: {1,2} and {3}
            // give {1,2,3}.
            int length = 0;
            foreach (var array in arrays)
                length += array.Length;

            byte[] ret = new byte[length];
            int offset = 0;
            foreach (var array in arrays)
            {
                Array.Copy(array, 0, ret, offset, array.Length);
                offset += array.Length;
            }
            return ret;
        }
    }
}
