using System;
using System.Linq;
using System.Text;

namespace PrinterTesting
{
    /// <summary>
    /// Printer data in ESC/POS commands. Each ICON prints a heading line naming its interface;
    /// FontCheckTest prints the printable ASCII characters in the normal and in a larger font.
    /// </summary>
    public static class TestData
    {
        public static readonly byte[] USB_ICON = Heading("USB");
        public static readonly byte[] SERIAL_ICON = Heading("COM");
        public static readonly byte[] LAN_ICON = Heading("Ethernet");
        public static readonly byte[] PARALLEL_ICON = Heading("LPT");

        public static readonly byte[] FontCheckTest = com.tornerio.DataUtils.ArraysToBytes(
            new byte[] { 0x1B, 0x40, 0x1B, 0x21, 0x00 }, PrintableAscii(),
            new byte[] { 0x0D, 0x0A, 0x1B, 0x21, 0x30 }, PrintableAscii(),
            new byte[] { 0x1B, 0x21, 0x00, 0x1B, 0x4A, 0x60, 0x0D, 0x0A, 0x0D, 0x0A, 0x0D, 0x0A, 0x1B, 0x69, 0x1B, 0x40 });

        /// <summary>
        /// Centred, double width and height, then back to the normal font and left alignment.
        /// </summary>
        static byte[] Heading(string name)
        {
            return com.tornerio.DataUtils.ArraysToBytes(
                new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1B, 0x21, 0x30 },
                Encoding.ASCII.GetBytes(name),
                new byte[] { 0x0D, 0x0A, 0x1B, 0x21, 0x00, 0x1B, 0x61, 0x00 });
        }

        static byte[] PrintableAscii()
        {
            return Enumerable.Range(0x20, 0x7F - 0x20).Select(c => (byte)c).ToArray();
        }
    }
}
