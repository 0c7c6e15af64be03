using System;
using System.IO;

/// <summary>
/// Compresses written data with the block-sorting (Burrows-Wheeler) codec.
/// </summary>
internal unsafe class BwtCompressor : ICompressor
{
    Stream _Stream;
    long _Position;
    BwtState* _State;
    byte* _OutBuffer;
    byte* _InBuffer;
    int _InBufferSize;

    public BwtCompressor(Stream stream, int level)
    {
        _Stream = stream;
        _Position = 0L;
        // 8192-byte output buffer; its address and size are written into the state block below.
        _OutBuffer = (byte*)NativeCodec.AllocBuffer(8192u);
        _InBuffer = null;
        _InBufferSize = 0;
        // 48-byte state block shared with the native codec: offset 0 is the input pointer, 4 the
        // input count, 16 the output pointer and 20 the output space left.
        _State = (BwtState*)NativeCodec.AllocBuffer(48u);
        *(int*)((byte*)_State + 8) = 0;
        *(int*)((byte*)_State + 12) = 0;
        *(int*)((byte*)_State + 24) = 0;
        *(int*)((byte*)_State + 28) = 0;
        *(int*)((byte*)_State + 32) = 0;
        *(int*)_State = 0;
        *(int*)((byte*)_State + 4) = 0;
        *(int*)((byte*)_State + 16) = (int)_OutBuffer;
        *(int*)((byte*)_State + 20) = 8192;
        *(int*)((byte*)_State + 36) = 0;
        *(int*)((byte*)_State + 40) = 0;
        *(int*)((byte*)_State + 44) = 0;
        // Clamp level to the 1..9 range: 0 becomes 1, and 12 becomes 9.
        int blockSize = level;
        if (level < 1)
        {
            blockSize = 1;
        }
        else if (level > 9)
        {
            blockSize = 9;
        }
        NativeCodec.BwtCompressInit(_State, blockSize, 2, 30);
    }

    public virtual void Close()
    {
        // Pending output must be written before the codec state ends, then the underlying stream
        // is flushed.
        Flush();
        if (_State != null)
        {
            NativeCodec.BwtCompressEnd(_State);
        }
        _Stream.Flush();
        _Position = 0L;
    }

    public virtual void WriteByte(byte value)
    {
        // After the state pointer is null, single-byte writes are dropped silently.
        if (_State != null)
        {
            Write(new byte[] { value }, 0, 1);
        }
    }

    /// <summary>
    /// Compresses count bytes with BZ_RUN until the codec has taken them all, writing its output
    /// to the stream; a count of 0 writes nothing.
    /// </summary>
    public virtual void Write(byte[] buffer, int offset, int count)
    {
        EnsureInputBuffer(count);
        new ReadOnlySpan<byte>(buffer, offset, count).CopyTo(new Span<byte>(_InBuffer, count));
        *(int*)((byte*)_State + 4) = count;
        while (*(int*)((byte*)_State + 4) != 0)
        {
            // BZ_RUN is 0, answered by BZ_RUN_OK, 1.
            if (NativeCodec.BwtCompress(_State, 0) != 1)
            {
                throw new IOException("The block-sorting codec refused the data.");
            }
            WriteOutput();
        }
        _Position = _Position + count;
    }

    /// <summary>
    /// Ends the compressed stream with BZ_FINISH (2), writing all output, while the codec answers
    /// BZ_FINISH_OK (3). A finished stream answers with an error code and adds nothing.
    /// </summary>
    public virtual void Flush()
    {
        int result;
        do
        {
            result = NativeCodec.BwtCompress(_State, 2);
            WriteOutput();
        } while (result == 3);
    }

    public virtual long GetPosition()
    {
        return _Position;
    }

    /// <summary>
    /// Grows the input buffer to at least size bytes, never smaller than 8192, and always points
    /// the state's input pointer at it. The count is set only when the buffer grows.
    /// </summary>
    private int EnsureInputBuffer(int size)
    {
        if (_InBufferSize < size)
        {
            NativeCodec.FreeBuffer(_InBuffer);
            int newSize;
            if (size < 8192)
            {
                // A 100-byte request still allocates 8192 bytes, so small writes reuse one buffer.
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
        _Stream.Write(new ReadOnlySpan<byte>(_OutBuffer, 8192 - *(int*)((byte*)_State + 20)));
        *(int*)((byte*)_State + 16) = (int)_OutBuffer;
        *(int*)((byte*)_State + 20) = 8192;
    }
}
