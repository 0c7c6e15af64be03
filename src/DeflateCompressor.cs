using System.IO;

/// <summary>
/// Compresses written data with the deflate codec.
/// </summary>
internal unsafe partial class DeflateCompressor : Ibss
{
    /// <summary>
    /// Per-instance state for one deflate compression; the state block holds input pointer and
    /// count at offsets 0 and 4.
    /// </summary>
    Stream _Stream;
    long _Position;
    DeflateState* _State;
    byte* _OutBuffer;
    byte* _InBuffer;
    int _InBufferSize;

    public virtual void Close()
    {
        // Flush before ending the codec so the final compressed bytes reach the stream.
        Flush();
        if (_State != null)
        {
            Module.DeflateEnd(_State);
        }
        _Stream.Flush();
        _Position = 0L;
    }

    public virtual void WriteByte(byte value)
    {
        byte[] bytes = new byte[1];
        bytes[0] = value;
        Write(bytes, 0, 1);
    }

    public virtual long GetPosition()
    {
        return _Position;
    }

    /// <summary>
    /// Same growth rule as the block-sorting compressor: at least 8192 bytes, and the input pointer
    /// is refreshed on every call.
    /// </summary>
    private int EnsureInputBuffer(int size)
    {
        if (_InBufferSize < size)
        {
            Module.FreeBuffer(_InBuffer);
            int newSize;
            if (size < 8192)
            {
                newSize = 8192;
            }
            else
            {
                newSize = size;
            }
            _InBufferSize = newSize;
            _InBuffer = (byte*)Module.AllocBuffer((uint)_InBufferSize);
            *(int*)((byte*)_State + 4) = size;
        }
        *(int*)_State = (int)_InBuffer;
        return _InBufferSize;
    }
}
