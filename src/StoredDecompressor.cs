using System.IO;

/// <summary>
/// Reads data from the underlying stream without decompression.
/// </summary>
internal class StoredDecompressor : IDecompressor
{
    Stream _Stream;
    long _Position;

    public StoredDecompressor(Stream stream, int level)
    {
        _Stream = stream;
        _Position = 0L;
    }

    public virtual void Close()
    {
        Flush();
        _Position = 0L;
    }

    public virtual void Flush()
    {
        _Stream.Flush();
    }

    public virtual int ReadByte()
    {
        int value = _Stream.ReadByte();
        // The counter goes up only when a byte was read, not for -1 at end of stream.
        if (value != -1)
        {
            _Position = _Position + 1L;
        }
        return value;
    }

    public virtual long GetPosition()
    {
        return _Position;
    }

    public virtual int Read(byte[] buffer, int offset, int count)
    {
        int read = _Stream.Read(buffer, offset, count);
        // Counts bytes actually returned, which may be fewer than requested.
        _Position = _Position + read;
        return read;
    }

    public virtual bool CanSeek
    {
        get { return _Stream.CanSeek; }
    }

    public virtual long Seek(long offset, SeekOrigin origin)
    {
        return _Stream.Seek(offset, origin);
    }
}
