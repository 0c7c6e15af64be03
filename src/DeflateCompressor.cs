using System;
using System.IO;

/// <summary>
/// Compresses written data with the deflate codec.
/// </summary>
internal unsafe class DeflateCompressor : ICompressor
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

    public DeflateCompressor(Stream stream, int level)
    {
        _Stream = stream;
        _Position = 0L;
        _OutBuffer = (byte*)NativeCodec.AllocBuffer(8192u);
        _InBuffer = null;
        _InBufferSize = 0;
        // 56-byte state block shared with the native codec: offset 12 is the output pointer and 16
        // the output space left.
        _State = (DeflateState*)NativeCodec.AllocBuffer(56u);
        *(int*)_State = 0;
        *(int*)((byte*)_State + 4) = 0;
        *(int*)((byte*)_State + 8) = 0;
        *(int*)((byte*)_State + 12) = (int)_OutBuffer;
        *(int*)((byte*)_State + 16) = 8192;
        *(int*)((byte*)_State + 20) = 0;
        *(int*)((byte*)_State + 24) = 0;
        *(int*)((byte*)_State + 28) = 0;
        *(int*)((byte*)_State + 32) = 0;
        *(int*)((byte*)_State + 36) = 0;
        *(int*)((byte*)_State + 40) = 0;
        *(int*)((byte*)_State + 44) = 0;
        *(int*)((byte*)_State + 48) = 0;
        *(int*)((byte*)_State + 52) = 0;
        NativeCodec.DeflateInit(_State, level);
    }

    public virtual void Close()
    {
        // Flush before ending the codec so the final compressed bytes reach the stream.
        Flush();
        if (_State != null)
        {
            NativeCodec.DeflateEnd(_State);
        }
        _Stream.Flush();
        _Position = 0L;
    }

    public virtual void WriteByte(byte value)
    {
        Write(new byte[] { value }, 0, 1);
    }

    /// <summary>
    /// Compresses count bytes with Z_NO_FLUSH until the codec has taken them all, writing its
    /// output to the stream; a count of 0 writes nothing.
    /// </summary>
    public virtual void Write(byte[] buffer, int offset, int count)
    {
        EnsureInputBuffer(count);
        new ReadOnlySpan<byte>(buffer, offset, count).CopyTo(new Span<byte>(_InBuffer, count));
        *(int*)((byte*)_State + 4) = count;
        while (*(int*)((byte*)_State + 4) != 0)
        {
            // Z_NO_FLUSH is 0, answered by Z_OK, 0.
            if (NativeCodec.Deflate(_State, 0) != 0)
            {
                throw new IOException("The deflate codec refused the data.");
            }
            WriteOutput();
        }
        _Position = _Position + count;
    }

    /// <summary>
    /// Ends the compressed stream with Z_FINISH (4), writing all output, while the codec answers
    /// Z_OK (0). A finished stream answers Z_STREAM_END at once and adds nothing.
    /// </summary>
    public virtual void Flush()
    {
        int result;
        do
        {
            result = NativeCodec.Deflate(_State, 4);
            WriteOutput();
        } while (result == 0);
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
            NativeCodec.FreeBuffer(_InBuffer);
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
            _InBuffer = (byte*)NativeCodec.AllocBuffer((uint)_InBufferSize);
            *(int*)((byte*)_State + 4) = size;
        }
        *(int*)_State = (int)_InBuffer;
        return _InBufferSize;
    }

    /// <summary>
    /// Writes the bytes that the codec put into the output buffer to the stream, and points the
    /// output pointer and space left back at the empty buffer.
    /// </summary>
    private void WriteOutput()
    {
        _Stream.Write(new ReadOnlySpan<byte>(_OutBuffer, 8192 - *(int*)((byte*)_State + 16)));
        *(int*)((byte*)_State + 12) = (int)_OutBuffer;
        *(int*)((byte*)_State + 16) = 8192;
    }
}
