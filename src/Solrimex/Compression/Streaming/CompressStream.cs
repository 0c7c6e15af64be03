using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Solrimex.Compression.Streaming
{
    /// <summary>
    /// Supports compression and decompression streams.
    /// </summary>
    [ComVisible(false)]
    public class CompressStream : Stream, IDisposable
    {
        bool _Disposed;
        /// <summary>
        /// Every Stream member that forwards here needs this set; after Dispose it is null and
        /// those calls throw NullReferenceException.
        /// </summary>
        ICompressor _Algorithm;

        /// <summary>
        /// Creates a stream that compresses the bytes written to it into another stream.
        /// </summary>
        /// <param name="stream"> Stream that receives the compressed bytes. </param>
        /// <param name="algorithm"> Compression algorithm. </param>
        /// <param name="level"> Compression level. </param>
        public CompressStream(Stream stream, Algorithm algorithm, CompressionLevel level)
        {
            switch (algorithm)
            {
                case Algorithm.None:
                    _Algorithm = new StoredCompressor(stream, (int)level);
                    break;
                case Algorithm.Deflate:
                    _Algorithm = new DeflateCompressor(stream, (int)level);
                    break;
                case Algorithm.BurrowsWheeler:
                    _Algorithm = new BwtCompressor(stream, (int)level);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("algorithm");
            }
        }

        /// <summary>
        /// Disposes this Stream.
        /// </summary>
        public new void Dispose()
        {
            // Repeated Dispose calls do nothing after the first.
            if (!_Disposed)
            {
                _Disposed = true;
                // Close writes the buffered output before the reference is dropped.
                _Algorithm.Close();
                _Algorithm = null;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanRead { get { return false; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="buffer"> Buffer of bytes to be read. </param>
        /// <param name="offset"> Zero-based offset. </param>
        /// <param name="count"> Number of byte.</param>
        /// <returns></returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <returns> Byte value. </returns>
        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanSeek { get { return false; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="offset"> Zero based offset. </param>
        /// <param name="origin"> Used when calling inherited method. </param>
        /// <returns></returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override long Length
        {
            // Length reports the algorithm's position counter rather than a stream length;
            // Position itself is not supported.
            get { return _Algorithm.GetPosition(); }
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="value"> New length of stream. </param>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanWrite
        { get { return true; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        public override void Close()
        {
            // Close goes to the algorithm, which flushes its pending output; base Stream.Close is
            // not called.
            _Algorithm.Close();
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        public override void Flush()
        {
            _Algorithm.Flush();
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="buffer"> Buffer of bytes to write. </param>
        /// <param name="offset"> Zero-based offset. </param>
        /// <param name="count"> Number of byte. </param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _Algorithm.Write(buffer, offset, count);
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="value"> Byte value. </param>
        public override void WriteByte(byte value)
        {
            _Algorithm.WriteByte(value);
        }
    }
}
