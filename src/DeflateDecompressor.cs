/*
 * Reads a zlib-format stream through the native deflate codec and serves the inflated bytes in
 * pieces. Each Read first drains what is left in the 8192-byte native output buffer. When that
 * buffer is empty, Read refills native input from the source stream if the codec has used it all,
 * calls Inflate, and TakeOutput resets the output pointer and space left so the next call writes
 * from the buffer's start. Cut-off input and any result other than Z_OK or Z_STREAM_END throw
 * IOException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Decompresses data read with the deflate codec.
/// </summary>
internal unsafe class DeflateDecompressor : IDecompressor
{
    Stream _Stream;
    long _Position;
    DeflateState* _State;
    byte* _OutBuffer;
    int _InBufferSize;
    byte* _InBuffer;
    byte[] _ReadBuffer;
    /// <summary>
    /// Inflated bytes still waiting in _OutBuffer; _ReadOffset marks where the next copy starts.
    /// </summary>
    int _Available;
    int _ReadOffset;
    /// <summary>
    /// True after Z_STREAM_END; the loop in Read then stops, and Read answers 0 when nothing waits.
    /// </summary>
    bool _EndOfStream;

    public DeflateDecompressor(Stream stream, int level)
    {
        _Stream = stream;
        _Position = 0L;
        _EndOfStream = false;
        _OutBuffer = (byte*)NativeCodec.AllocBuffer(8192u);
        _ReadBuffer = new byte[8192];
        _InBuffer = null;
        _InBufferSize = 0;
        // Shared zlib state: offset 0 holds the input pointer, 4 the input bytes left, 12 the
        // output pointer and 16 the output space left; the remaining fields are zeroed before
        // InflateInit.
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
        NativeCodec.InflateInit(_State);
    }

    /// <summary>
    /// Flush does nothing here; Close ends the codec, flushes the source stream and resets the
    /// count of bytes handed out to 0.
    /// </summary>
    public virtual void Close()
    {
        Flush();
        if (_State != null)
        {
            NativeCodec.InflateEnd(_State);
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

    /// <summary>
    /// Hands out the decompressed bytes waiting in the output buffer, decompressing more when none
    /// wait; 0 once the zlib stream has ended. Corrupt or cut-off data throws IOException.
    /// </summary>
    public virtual int Read(byte[] buffer, int offset, int count)
    {
        while (_Available == 0 && !_EndOfStream)
        {
            // Reading waits until the codec has consumed all pending input, so a refill never
            // replaces bytes it still needs.
            if (0 == *(int*)((byte*)_State + 4))
            {
                int read = _Stream.Read(_ReadBuffer, 0, 8192);
                if (read == 0)
                {
                    throw new IOException("The compressed data ends before its stream does.");
                }
                EnsureInputBuffer(read);
                Marshal.Copy(_ReadBuffer, 0, (IntPtr)_InBuffer, read);
                *(int*)_State = (int)_InBuffer;
                *(int*)((byte*)_State + 4) = read;
            }
            // Z_OK is 0 and Z_STREAM_END 1; any other answer means corrupt data.
            int result = NativeCodec.Inflate(_State, 0);
            if (result != 0 && result != 1)
            {
                throw new IOException("The compressed data is corrupt.");
            }
            _EndOfStream = result == 1;
            TakeOutput();
        }
        // Example: 3000 bytes wait and count is 4096, so 3000 are copied and _Available drops to
        // 0; the next Read runs the codec again.
        int taken = Math.Min(count, _Available);
        Marshal.Copy((IntPtr)(_OutBuffer + _ReadOffset), buffer, offset, taken);
        _ReadOffset = _ReadOffset + taken;
        _Available = _Available - taken;
        _Position = _Position + taken;
        return taken;
    }

    public virtual long GetPosition()
    {
        return _Position;
    }

    public virtual bool CanSeek
    {
        get { return _Stream.CanSeek; }
    }

    /// <summary>
    /// Seeks the compressed source directly, without touching the inflate state or the waiting
    /// output.
    /// </summary>
    public virtual long Seek(long offset, SeekOrigin origin)
    {
        return _Stream.Seek(offset, origin);
    }

    private int EnsureInputBuffer(int size)
    {
        // Replaces the buffer only when it is empty and too small. A first read of 300 bytes
        // allocates 8192, and later reads of up to 8192 bytes reuse it.
        if (0 == *(int*)((byte*)_State + 4) && _InBufferSize < size)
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
            *(int*)((byte*)_State + 4) = 0;
            *(int*)_State = (int)_InBuffer;
        }
        return _InBufferSize;
    }

    private int TakeOutput()
    {
        // A value of 8192 means the codec added no output; the method then returns 0 and leaves
        // _Available unchanged.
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
