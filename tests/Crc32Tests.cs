using System.IO;
using System.Text;
using Solrimex.Compression.Streaming;
using Xunit;

public class Crc32Tests
{
    /// <summary>
    /// "123456789" is the standard CRC-32 check input, and its CRC is 0xCBF43926.
    /// </summary>
    static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

    [Fact]
    public void CrcOfBuffersChains()
    {
        Crc32 whole = new Crc32();
        whole.UpdateCrc(Check, 0, Check.Length);
        Assert.Equal(0xCBF43926u, whole.Crc());

        byte[] data = Encoding.ASCII.GetBytes("a buffer of 21 bytes.a buffer of 21 bytes.");
        whole = new Crc32();
        whole.UpdateCrc(data, 0, data.Length);
        Crc32 parts = new Crc32();
        // The 42 bytes are split 5 + 0 + 16 + 21, so the chained updates must equal one pass over
        // all of them.
        parts.UpdateCrc(data, 0, 5);
        // A zero-length update must leave the running CRC unchanged.
        parts.UpdateCrc(data, 5, 0);
        parts.UpdateCrc(data, 5, 16);
        parts.UpdateCrc(data, 21, 21);
        Assert.Equal(whole.Crc(), parts.Crc());
    }

    [Fact]
    public void StreamTakesTheCrcOfBytesRead()
    {
        Crc32Stream stream = new Crc32Stream(new MemoryStream(Check));
        byte[] buffer = new byte[20];
        Assert.Equal(8, stream.Read(buffer, 0, 8));
        Assert.Equal('9', stream.ReadByte());
        Assert.Equal(-1, stream.ReadByte());
        Assert.Equal(0, stream.Read(buffer, 0, 20));
        Assert.Equal(0xCBF43926u, stream.Crc());
    }

    [Fact]
    public void StreamTakesTheCrcOfBytesWritten()
    {
        MemoryStream target = new MemoryStream();
        Crc32Stream stream = new Crc32Stream(target);
        stream.Write(Check, 0, 8);
        stream.WriteByte(Check[8]);
        Assert.Equal(0xCBF43926u, stream.Crc());
        Assert.Equal(Check, target.ToArray());
    }
}
