/*
 * Tests com.tornerio's Protocol against a device played by the test on the other end of a serial
 * line. Each test starts a device thread that reads a 12-byte header and its payload and records
 * cmd, para and payload. It then writes back the frame its reply function builds. Dispose closes
 * the host port and waits for the device thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using com.tornerio;
using Xunit;

/// <summary>
/// Protocol over a ComPort on SERIAL_PORT, with the test playing the device on SERIAL_DEVICE, the
/// other end of the line that stubs/SerialLine/with-serial-line.sh gives.
/// </summary>
public class ProtocolTests : IDisposable
{
    const int HeaderOut = 0x55AA, HeaderIn = 0xAA55;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test opens both ports, named by
    /// environment variables, at 115200 baud, 8 data bits, no parity, one stop bit.
    /// </summary>
    ComPort port = Open("SERIAL_PORT");
    ComPort device = Open("SERIAL_DEVICE");
    Thread deviceThread;

    /// <summary>Frames the device received, as cmd, para and payload.</summary>
    List<Tuple<int, int, byte[]>> received = new List<Tuple<int, int, byte[]>>();

    static ComPort Open(string name)
    {
        var comPort = new ComPort();
        Assert.True(comPort.Open(Environment.GetEnvironmentVariable(name), 115200, Parity.None, 8, StopBits.One));
        return comPort;
    }

    /// <summary>Answers each frame with the bytes that reply makes of its cmd, para and payload.</summary>
    void StartDevice(Func<int, int, byte[], byte[]> reply)
    {
        deviceThread = new Thread(() =>
        {
            var header = new byte[12];
            // The loop ends once a full header fails to arrive within a second, as happens after
            // the host port closes.
            while (device.Read(header, 0, 12, 1000) == 12)
            {
                // The payload length is bytes 8 and 9, low byte first: 0x2C and 0x01 give 300.
                var payload = new byte[header[8] + header[9] * 256];
                device.Read(payload, 0, payload.Length, 1000);
                // cmd is the 16-bit value at bytes 2 and 3, and para is the 32-bit value at bytes
                // 4 to 7, both in the machine's byte order.
                int cmd = BitConverter.ToUInt16(header, 2), para = BitConverter.ToInt32(header, 4);
                lock (received)
                    received.Add(Tuple.Create(cmd, para, payload));
                var answer = reply(cmd, para, payload);
                device.Write(answer, 0, answer.Length);
            }
        });
        deviceThread.Start();
    }

    public void Dispose()
    {
        port.Close();
        // The device stops once no frame has come for a second.
        deviceThread.Join();
        device.Close();
    }

    [Fact]
    public void ProtoPackageReturnsTheReplyPayload()
    {
        // The device answers with the payload reversed, so sending 1,2,3 must give reclen 3 and
        // the bytes 3,2,1.
        StartDevice((cmd, para, payload) => Protocol.GenerateProtoPackage(HeaderIn, cmd, para, 3, payload.Reverse().ToArray()));
        var protocol = new Protocol(port, HeaderOut, HeaderIn);
        var reply = new byte[16];
        int reclen;

        Assert.True(protocol.ProtoPackage(0x21, 0x01020304, 3, new byte[] { 1, 2, 3 }, out reclen, reply, 2000));

        Assert.Equal(3, reclen);
        Assert.Equal(new byte[] { 3, 2, 1 }, reply.Take(3));
        Assert.Equal(0x21, received[0].Item1);
        Assert.Equal(0x01020304, received[0].Item2);
    }

    [Fact]
    public void ProtoPackageRefusesAReplyWithAWrongChecksum()
    {
        StartDevice((cmd, para, payload) =>
        {
            var frame = Protocol.GenerateProtoPackage(HeaderIn, cmd, para, 2, new byte[] { 7, 8 });
            // Flipping byte 11 breaks the frame's checksum, so every reply must be refused.
            frame[11] ^= 0xFF;
            return frame;
        });
        var protocol = new Protocol(port, HeaderOut, HeaderIn);
        int reclen;

        Assert.False(protocol.ProtoPackage(0x21, 5, 0, null, out reclen, new byte[16], 200));
        // The device sees three requests, so ProtoPackage is expected to try three times before
        // returning false.
        Assert.Equal(3, received.Count);
    }

    [Fact]
    public void DownloadDataSendsEveryChunkInOrder()
    {
        StartDevice((cmd, para, payload) => Protocol.GenerateProtoPackage(HeaderIn, cmd, para, 0, null));
        var protocol = new Protocol(port, HeaderOut, HeaderIn);
        var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        bool breakout;

        // 1000 bytes in 256-byte chunks make four frames, with para starting at 0x100 and rising
        // by 0x10 per frame.
        Assert.True(protocol.DownloadData(0x30, 0x100, data.Length, data, 256, 0x10, 2, out breakout));

        Assert.Equal(new[] { 0x100, 0x110, 0x120, 0x130 }, received.Select(f => f.Item2));
        var sent = received.SelectMany(f => f.Item3).ToArray();
        Assert.Equal(data, sent.Take(1000));
        // Any bytes sent beyond the 1000 data bytes must be 0xFF.
        Assert.All(sent.Skip(1000), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void UploadDataCollectsRepliesUntilAnEmptyOne()
    {
        var data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        StartDevice((cmd, para, payload) =>
        {
            // The chunk for para starts at byte para*200: para 0 gives 200 bytes, para 1 gives 100
            // and para 2 gives none.
            var chunk = data.Skip(para * 200).Take(200).ToArray();
            return Protocol.GenerateProtoPackage(HeaderIn, cmd, para, chunk.Length, chunk);
        });
        var protocol = new Protocol(port, HeaderOut, HeaderIn);
        var recbuf = new byte[1024];
        int recbuflen;
        bool breakout;

        Assert.True(protocol.UploadData(0x40, 0, out recbuflen, recbuf, 1, 1, out breakout, 100, recbuf.Length));

        Assert.Equal(300, recbuflen);
        Assert.Equal(data, recbuf.Take(300));
        // The empty reply to para 2 ends the upload, so para 3 is never requested.
        Assert.Equal(new[] { 0, 1, 2 }, received.Select(f => f.Item2));
    }
}

public class UtilsTests
{
    [Fact]
    public void SavedSettingsAreReadBackAndAnUnknownKeyGivesTheDefault()
    {
        // Writes config.ini beside the test program, and the second ComPort save must replace
        // COM3.
        CFGUtils.SaveConfig("ComPort", "COM3");
        CFGUtils.SaveConfig("PrinterIPPort", "9100");
        CFGUtils.SaveConfig("ComPort", "COM4");

        Assert.Equal("COM4", CFGUtils.GetConfig("ComPort", ""));
        Assert.Equal("9100", CFGUtils.GetConfig("PrinterIPPort", ""));
        Assert.Equal("4", CFGUtils.GetConfig("NoSuchKey", "4"));
    }

    [Fact]
    public void HexTextToBytesAndBack()
    {
        // Spaces and line breaks are skipped, and hex digits are read in either case.
        Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, StringUtils.HexStringToByteArray("0a 1B\r\nff"));
        // The output is upper case, with a space after each byte and a CRLF at the end.
        Assert.Equal("0A 1B FF \r\n", StringUtils.ByteArrayToHexString(new byte[] { 0x0A, 0x1B, 0xFF }));
        // An odd number of hex digits gives null.
        Assert.Null(StringUtils.HexStringToByteArray("0A1"));
    }
}
