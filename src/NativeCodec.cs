using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Native core of the assembly: the buffers shared with the codecs, and the calls into bzip2
/// (libbz2.so.1.0) and zlib (libz.so.1), which do all the coding.
/// </summary>
/// <remarks>
/// The state blocks keep the 32-bit Win32 layout, with buffer addresses stored as (int)pointer.
/// Each block has a native bz_stream or z_stream in this platform's layout: before each step its
/// input and output pointers and counts are copied in from the block, each address widened to the
/// full pointer of the AllocBuffer block it falls in, and after the step they are copied back.
/// </remarks>
internal static unsafe class NativeCodec
{
    const string BzLib = "libbz2.so.1.0";
    const string ZLib = "libz.so.1";

    /// <summary>
    /// Sizes of bz_stream and z_stream with 8-byte pointers and longs. In both, next_in is at 0,
    /// avail_in at 8, next_out at 24 and avail_out at 32.
    /// </summary>
    const uint BzStreamSize = 80;
    const uint ZStreamSize = 112;

    /// <summary>
    /// Every block that AllocBuffer handed out and FreeBuffer has not taken back, with its size.
    /// The lock on it guards _Streams too.
    /// </summary>
    static readonly Dictionary<nint, uint> _Blocks = new Dictionary<nint, uint>();
    /// <summary>
    /// The native stream of each state block, from its Init call to its End call.
    /// </summary>
    static readonly Dictionary<nint, nint> _Streams = new Dictionary<nint, nint>();

    public static void* AllocBuffer(uint size)
    {
        void* buffer = NativeMemory.Alloc(size);
        lock (_Blocks)
        {
            _Blocks[(nint)buffer] = size;
        }
        return buffer;
    }

    /// <summary>
    /// Frees a block from AllocBuffer; null is allowed and does nothing.
    /// </summary>
    public static void FreeBuffer(void* buffer)
    {
        lock (_Blocks)
        {
            _Blocks.Remove((nint)buffer);
        }
        NativeMemory.Free(buffer);
    }

    public static int BwtCompressInit(BwtState* state, int blockSize100k, int verbosity, int workFactor)
    {
        return BZ2_bzCompressInit(Open(state, BzStreamSize), blockSize100k, verbosity, workFactor);
    }

    public static int BwtCompress(BwtState* state, int action)
    {
        byte* stream = Enter(state, 16);
        return Leave(state, 16, stream, BZ2_bzCompress(stream, action));
    }

    public static int BwtCompressEnd(BwtState* state)
    {
        return Close(state, BZ2_bzCompressEnd(Find(state)));
    }

    public static int BwtDecompressInit(BwtState* state, int verbosity, int small)
    {
        return BZ2_bzDecompressInit(Open(state, BzStreamSize), verbosity, small);
    }

    public static int BwtDecompress(BwtState* state)
    {
        byte* stream = Enter(state, 16);
        return Leave(state, 16, stream, BZ2_bzDecompress(stream));
    }

    public static int BwtDecompressEnd(BwtState* state)
    {
        return Close(state, BZ2_bzDecompressEnd(Find(state)));
    }

    /// <summary>
    /// Starts a compression in the zlib format, as deflateInit does.
    /// </summary>
    public static int DeflateInit(DeflateState* state, int level)
    {
        return deflateInit_(Open(state, ZStreamSize), level, zlibVersion(), (int)ZStreamSize);
    }

    public static int Deflate(DeflateState* state, int flush)
    {
        byte* stream = Enter(state, 12);
        return Leave(state, 12, stream, deflate(stream, flush));
    }

    public static int DeflateEnd(DeflateState* state)
    {
        return Close(state, deflateEnd(Find(state)));
    }

    public static int InflateInit(DeflateState* state)
    {
        return inflateInit_(Open(state, ZStreamSize), zlibVersion(), (int)ZStreamSize);
    }

    public static int Inflate(DeflateState* state, int flush)
    {
        byte* stream = Enter(state, 12);
        return Leave(state, 12, stream, inflate(stream, flush));
    }

    public static int InflateEnd(DeflateState* state)
    {
        return Close(state, inflateEnd(Find(state)));
    }

    /// <summary>
    /// zlib's 256-entry CRC-32 table.
    /// </summary>
    public static uint* CrcTable()
    {
        return get_crc_table();
    }

    /// <summary>
    /// Gives the state block a new zeroed native stream of size bytes.
    /// </summary>
    private static byte* Open(void* state, uint size)
    {
        byte* stream = (byte*)NativeMemory.AllocZeroed(size);
        lock (_Blocks)
        {
            _Streams[(nint)state] = (nint)stream;
        }
        return stream;
    }

    /// <summary>
    /// The state block's native stream, or null once it has ended; the libraries answer null with
    /// an error code.
    /// </summary>
    private static byte* Find(void* state)
    {
        lock (_Blocks)
        {
            _Streams.TryGetValue((nint)state, out nint stream);
            return (byte*)stream;
        }
    }

    /// <summary>
    /// Frees the state block's native stream after its End call, and returns that call's result.
    /// </summary>
    private static int Close(void* state, int result)
    {
        lock (_Blocks)
        {
            _Streams.Remove((nint)state, out nint stream);
            NativeMemory.Free((void*)stream);
        }
        return result;
    }

    /// <summary>
    /// Copies the input pointer and count (block offsets 0 and 4) and the output pointer and space
    /// left (output and output + 4) from the state block into its native stream, and returns it.
    /// </summary>
    private static byte* Enter(void* state, int output)
    {
        byte* block = (byte*)state;
        byte* stream = Find(state);
        if (stream != null)
        {
            *(byte**)stream = Widen(*(int*)block);
            *(int*)(stream + 8) = *(int*)(block + 4);
            *(byte**)(stream + 24) = Widen(*(int*)(block + output));
            *(int*)(stream + 32) = *(int*)(block + output + 4);
        }
        return stream;
    }

    /// <summary>
    /// Copies what Enter copied back from the native stream into the state block, and returns the
    /// library's result.
    /// </summary>
    private static int Leave(void* state, int output, byte* stream, int result)
    {
        byte* block = (byte*)state;
        if (stream != null)
        {
            *(int*)block = (int)*(byte**)stream;
            *(int*)(block + 4) = *(int*)(stream + 8);
            *(int*)(block + output) = (int)*(byte**)(stream + 24);
            *(int*)(block + output + 4) = *(int*)(stream + 32);
        }
        return result;
    }

    /// <summary>
    /// Widens a 32-bit address to the full pointer of the AllocBuffer block it falls in. An address
    /// just past a block's end is taken only when no block holds it; one in no block, such as 0,
    /// becomes null.
    /// </summary>
    private static byte* Widen(int address)
    {
        byte* end = null;
        lock (_Blocks)
        {
            foreach (KeyValuePair<nint, uint> block in _Blocks)
            {
                uint offset = (uint)address - (uint)block.Key;
                if (offset < block.Value)
                {
                    return (byte*)block.Key + offset;
                }
                if (offset == block.Value)
                {
                    end = (byte*)block.Key + offset;
                }
            }
        }
        return end;
    }

    [DllImport(BzLib)]
    static extern int BZ2_bzCompressInit(byte* strm, int blockSize100k, int verbosity, int workFactor);
    [DllImport(BzLib)]
    static extern int BZ2_bzCompress(byte* strm, int action);
    [DllImport(BzLib)]
    static extern int BZ2_bzCompressEnd(byte* strm);
    [DllImport(BzLib)]
    static extern int BZ2_bzDecompressInit(byte* strm, int verbosity, int small);
    [DllImport(BzLib)]
    static extern int BZ2_bzDecompress(byte* strm);
    [DllImport(BzLib)]
    static extern int BZ2_bzDecompressEnd(byte* strm);
    [DllImport(ZLib)]
    static extern byte* zlibVersion();
    [DllImport(ZLib)]
    static extern int deflateInit_(byte* strm, int level, byte* version, int stream_size);
    [DllImport(ZLib)]
    static extern int deflate(byte* strm, int flush);
    [DllImport(ZLib)]
    static extern int deflateEnd(byte* strm);
    [DllImport(ZLib)]
    static extern int inflateInit_(byte* strm, byte* version, int stream_size);
    [DllImport(ZLib)]
    static extern int inflate(byte* strm, int flush);
    [DllImport(ZLib)]
    static extern int inflateEnd(byte* strm);
    [DllImport(ZLib)]
    static extern uint* get_crc_table();
}

/// <summary>
/// bzip2's bz_stream in the 48-byte Win32 layout that the block-sorting codec classes write:
/// next_in 0, avail_in 4, total_in 8 and 12, next_out 16, avail_out 20, total_out 24 and 28,
/// state 32, bzalloc 36, bzfree 40, opaque 44.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct BwtState
{
}

/// <summary>
/// zlib's z_stream in the 56-byte Win32 layout that the deflate codec classes write: next_in 0,
/// avail_in 4, total_in 8, next_out 12, avail_out 16, total_out 20, msg 24, state 28, zalloc 32,
/// zfree 36, opaque 40, data_type 44, adler 48, reserved 52.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct DeflateState
{
}
