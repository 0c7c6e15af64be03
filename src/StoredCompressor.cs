/*
 * Passes written bytes unchanged to the underlying stream while counting them; Close and Flush
 * only flush that stream, and Close resets the count to 0.
 */
using System.IO;

/// <summary>
/// Writes data to the underlying stream without compression.
/// </summary>
internal class StoredCompressor : ICompressor
{
    Stream _Stream;
    long _Position;

    public StoredCompressor(Stream stream, int level)
    {
        _Stream = stream;
        _Position = 0L;
    }

    public virtual void Close()
    {
        _Stream.Flush();
        _Position = 0L;
    }

    public virtual void Flush()
    {
        _Stream.Flush();
    }

    public virtual void Write(byte[] buffer, int offset, int count)
    {
        _Stream.Write(buffer, offset, count);
        // _Position counts the bytes handed to the stream; CompressStream reports it as Length.
        _Position = _Position + count;
    }

    public virtual void WriteByte(byte value)
    {
        _Stream.WriteByte(value);
        _Position = _Position + 1L;
    }

    public virtual long GetPosition()
    {
        return _Position;
    }
}
