using System.IO;

/// <summary>
/// Decompresses data read with the deflate codec.
/// </summary>
internal unsafe partial class DeflateDecompressor : Iibs
{
    Stream _Stream;
    long _Position;
    DeflateState* _State;
    byte* _OutBuffer;
    int _InBufferSize;
    byte* _InBuffer;
    byte[] _ReadBuffer;
    int _Available;
    int _ReadOffset;
    bool _EndOfStream;

    public virtual void Close()
    {
        Flush();
        if (_State != null)
        {
            Module.InflateEnd(_State);
        }
        _Stream.Flush();
        _Position = 0L;
    }

    public virtual void Flush()
    {
    }

    public virtual int ReadByte()
    {
        byte[] bytes = new byte[1];
        if (Read(bytes, 0, 1) > 0)
        {
            return bytes[0];
        }
        return -1;
    }

    public virtual long GetPosition()
    {
        return _Position;
    }

    public virtual bool CanSeek
    {
        get { return _Stream.CanSeek; }
    }

    public virtual long Seek(long offset, SeekOrigin origin)
    {
        return _Stream.Seek(offset, origin);
    }

    private int EnsureInputBuffer(int size)
    {
        // Reallocate only when the inflater has consumed all pending input, so unread compressed
        // bytes are not freed.
        if (0 == *(int*)((byte*)_State + 4) && _InBufferSize < size)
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
            *(int*)((byte*)_State + 4) = 0;
            *(int*)_State = (int)_InBuffer;
        }
        return _InBufferSize;
    }

    /// <summary>
    /// Deflate keeps the output pointer at offset 12 and the space left at offset 16, unlike the
    /// block-sorting layout at 16 and 20. For 1192 bytes left, 7000 bytes are ready.
    /// </summary>
    private int TakeOutput()
    {
        uint availableOut = *(uint*)((byte*)_State + 16);
        if (availableOut < 8192u)
        {
            int produced = 8192 - (int)availableOut;
            if (produced > 0)
            {
                _Available = produced;
                _ReadOffset = 0;
                *(int*)((byte*)_State + 12) = (int)_OutBuffer;
                *(int*)((byte*)_State + 16) = 8192;
                return produced;
            }
        }
        return 0;
    }
}
