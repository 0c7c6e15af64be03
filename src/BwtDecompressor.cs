/*
 * Reads a bzip2-format stream through the native block-sorting codec and hands out the
 * decompressed bytes. Read fills a managed buffer from the source stream, copies it into a native
 * input buffer whose pointer and length sit in the shared state block, runs the codec, and
 * TakeOutput records how much the codec wrote into the 8192-byte native output buffer. Later Reads
 * are served from that buffer until it is drained, and only then is the codec run again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Decompresses data read with the block-sorting (Burrows-Wheeler) codec.
/// </summary>
internal unsafe class BwtDecompressor : IDecompressor
{
    Stream _Stream;
    long _Position;
    BwtState* _State;
    byte* _OutBuffer;
    byte* _InBuffer;
    byte[] _ReadBuffer;
    int _InBufferSize;
    /// <summary>
    /// Decompressed bytes in _OutBuffer not yet handed out, starting at _ReadOffset.
    /// </summary>
    int _Available;
    int _ReadOffset;
    /// <summary>
    /// Set once the codec answers BZ_STREAM_END; after that Read stops calling the codec and
    /// returns 0 once _Available is spent.
    /// </summary>
    bool _EndOfStream;

    public BwtDecompressor(Stream stream, int level)
    {
        _Stream = stream;
        _Position = 0L;
        _EndOfStream = false;
        _OutBuffer = (byte*)NativeCodec.AllocBuffer(8192u);
        _ReadBuffer = new byte[8192];
        _InBuffer = null;
        _InBufferSize = 0;
        // State block shared with the codec: offset 0 is the input pointer, 4 the input bytes
        // left, 16 the output pointer and 20 the output space left; the other fields start at 0.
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
        NativeCodec.BwtDecompressInit(_State, level, 0);
    }

    public virtual void Close()
    {
        if (_State != null)
        {
            NativeCodec.BwtDecompressEnd(_State);
        }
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
    /// wait; 0 once the bzip2 stream has ended. Corrupt or cut-off data throws IOException.
    /// </summary>
    public virtual int Read(byte[] buffer, int offset, int count)
    {
        while (_Available == 0 && !_EndOfStream)
        {
            // New input is read only after the codec has taken all of the last chunk, so bytes it
            // has not consumed are never overwritten.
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
            // BZ_OK is 0 and BZ_STREAM_END 4; any other answer means corrupt data.
            int result = NativeCodec.BwtDecompress(_State);
            if (result != 0 && result != 4)
            {
                throw new IOException("The compressed data is corrupt.");
            }
            _EndOfStream = result == 4;
            TakeOutput();
        }
        // Example: the codec produced 8192 bytes and count is 100, so 100 are copied, _ReadOffset
        // becomes 100 and _Available 8092; the next Read copies from offset 100 without calling
        // the codec.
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
    /// Moves the compressed source stream only; the codec state, buffered output and _Position are
    /// left as they are.
    /// </summary>
    public virtual long Seek(long offset, SeekOrigin origin)
    {
        return _Stream.Seek(offset, origin);
    }

    private int EnsureInputBuffer(int size)
    {
        // Grows only while no input is pending. Because Read passes at most 8192 bytes, the first
        // call allocates 8192 and later calls keep that buffer.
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
        uint availableOut = *(uint*)((byte*)_State + 20);
        // When the codec wrote nothing, the space left stays 8192 and _Available stays 0, so
        // Read's loop runs the codec again.
        if (availableOut < 8192u)
        {
            int produced = 8192 - (int)availableOut;
            if (produced > 0)
            {
                _Available = produced;
                _ReadOffset = 0;
                *(int*)((byte*)_State + 16) = (int)_OutBuffer;
                *(int*)((byte*)_State + 20) = 8192;
                return produced;
            }
        }
        return 0;
    }
}
