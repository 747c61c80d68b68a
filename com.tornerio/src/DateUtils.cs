/*
 * Blocks the calling thread for the given number of milliseconds.
 */
using System;

namespace com.tornerio
{
    public class DateUtils
    {
        public static void WaitMs(int ms)
        {
            System.Threading.Thread.Sleep(ms);
        }
    }
}
