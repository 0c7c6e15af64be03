using System;
using System.IO;
using ZLibStream = System.IO.Compression.ZLibStream;
using CompressionMode = System.IO.Compression.CompressionMode;
using Solrimex.Compression.Streaming;
using Xunit;

public class StreamTests
{
    /// <summary>
    /// 100,000 bytes, half random and half text, so that compressed and decompressed data both
    /// fill the 8192-byte buffers several times.
    /// </summary>
    static byte[] Data()
    {
        byte[] data = new byte[100000];
        // The fixed seed keeps the random half, which barely compresses, the same on every run.
        new Random(1).NextBytes(data);
        for (int i = 50000; i < data.Length; i++)
        {
            // The 20-character text repeats, so this half compresses well and exercises the other
            // extreme.
            data[i] = (byte)"the quick brown fox "[i % 20];
        }
        return data;
    }

    /// <summary>
    /// A small write, then one larger than the input buffer, then Flush and Close.
    /// </summary>
    static byte[] Compress(Algorithm algorithm, CompressionLevel level, byte[] data)
    {
        MemoryStream target = new MemoryStream();
        CompressStream stream = new CompressStream(target, algorithm, level);
        stream.Write(data, 0, 100);
        stream.Write(data, 100, data.Length - 100);
        stream.Flush();
        stream.Close();
        return target.ToArray();
    }

    static byte[] Decompress(Algorithm algorithm, byte[] compressed)
    {
        DecompressStream stream = new DecompressStream(new MemoryStream(compressed), algorithm);
        MemoryStream target = new MemoryStream();
        byte[] buffer = new byte[1000];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            target.Write(buffer, 0, read);
        }
        // Once the end is reached, further reads must keep returning 0 rather than throw.
        Assert.Equal(0, stream.Read(buffer, 0, buffer.Length));
        stream.Close();
        return target.ToArray();
    }

    [Fact]
    public void StoredRoundTripCountsTheBytesWritten()
    {
        byte[] data = Data();
        MemoryStream target = new MemoryStream();
        CompressStream stream = new CompressStream(target, Algorithm.None, CompressionLevel.Normal);
        stream.Write(data, 0, data.Length - 1);
        stream.WriteByte(data[data.Length - 1]);
        stream.Flush();
        // Length counts the uncompressed bytes written, here 100,000.
        Assert.Equal(data.Length, stream.Length);
        stream.Close();
        DecompressStream reader = new DecompressStream(new MemoryStream(target.ToArray()), Algorithm.None);
        byte[] back = new byte[data.Length];
        Assert.Equal(data.Length, reader.Read(back, 0, back.Length));
        reader.Flush();
        Assert.Equal(data.Length, reader.Length);
        Assert.Equal(data, back);
    }

    [Theory]
    [InlineData(Algorithm.Deflate)]
    [InlineData(Algorithm.BurrowsWheeler)]
    public void DisposeWithoutCloseWritesTheEnd(Algorithm algorithm)
    {
        byte[] data = Data();
        MemoryStream target = new MemoryStream();
        // Dispose alone, with no Close, must still write the end of the compressed stream.
        using (CompressStream stream = new CompressStream(target, algorithm, CompressionLevel.Normal))
        {
            stream.Write(data, 0, data.Length);
        }
        Assert.Equal(data, Decompress(algorithm, target.ToArray()));
    }

    [Fact]
    public void DeflateRoundTripIsZlib()
    {
        byte[] data = Data();
        byte[] compressed = Compress(Algorithm.Deflate, CompressionLevel.Normal, data);
        Assert.Equal(data, Decompress(Algorithm.Deflate, compressed));
        MemoryStream plain = new MemoryStream();
        // The framework's own ZLibStream must read the output, which shows it is standard zlib.
        new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress).CopyTo(plain);
        Assert.Equal(data, plain.ToArray());
    }

    [Theory]
    [InlineData(CompressionLevel.PreferSpeed, '4')]
    [InlineData((CompressionLevel)12, '9')]
    public void BurrowsWheelerRoundTripIsBzip2AtTheClampedLevel(CompressionLevel level, char digit)
    {
        byte[] data = Data();
        byte[] compressed = Compress(Algorithm.BurrowsWheeler, level, data);
        // A bzip2 stream starts with "BZh" and a block-size digit from 1 to 9.
        Assert.Equal("BZh" + digit, System.Text.Encoding.ASCII.GetString(compressed, 0, 4));
        Assert.Equal(data, Decompress(Algorithm.BurrowsWheeler, compressed));
    }

    [Theory]
    [InlineData(Algorithm.Deflate)]
    [InlineData(Algorithm.BurrowsWheeler)]
    public void CorruptOrCutOffDataThrows(Algorithm algorithm)
    {
        byte[] compressed = Compress(algorithm, CompressionLevel.Normal, Data());
        byte[] corrupt = (byte[])compressed.Clone();
        // Flipping one byte in the middle must surface as an IOException, not as wrong data.
        corrupt[corrupt.Length / 2] ^= 0xFF;
        Assert.Throws<IOException>(() => Decompress(algorithm, corrupt));
        // Cutting off half the stream must also throw instead of ending quietly.
        Assert.Throws<IOException>(() => Decompress(algorithm, compressed[..(compressed.Length / 2)]));
    }
}
