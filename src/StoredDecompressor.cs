using System.IO;

/// <summary>
/// Reads data from the underlying stream without decompression.
/// </summary>
internal class StoredDecompressor : Iibs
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
    }

    public virtual void Flush()
    {
        _Stream.Flush();
        _Position = 0L;
    }

    public virtual int ReadByte()
    {
        // The counter goes up even when ReadByte returns -1 at end of stream.
        _Position = _Position + 1L;
        return _Stream.ReadByte();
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
