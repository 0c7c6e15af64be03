using System.IO;

/// <summary>
/// Algorithm that writes compressed data to an underlying stream.
/// </summary>
internal interface ICompressor
{
    /// <summary>
    /// Close is expected to flush pending output and end the codec state.
    /// </summary>
    void Close();
    void Flush();
    void Write(byte[] buffer, int offset, int count);
    void WriteByte(byte value);
    /// <summary>
    /// Count of bytes handled so far; the public streams return it as Length.
    /// </summary>
    long GetPosition();
}

/// <summary>
/// Algorithm that reads decompressed data from an underlying stream.
/// </summary>
internal interface IDecompressor
{
    /// <summary>
    /// Seeking moves the underlying stream, not a position in the decompressed data.
    /// </summary>
    bool CanSeek { get; }
    long Seek(long offset, SeekOrigin origin);
    void Close();
    void Flush();
    int Read(byte[] buffer, int offset, int count);
    long GetPosition();
}
