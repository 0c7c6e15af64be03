using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Solrimex.Compression.Streaming
{

    /// <summary>
    /// Supports decompression of streams.
    /// </summary>
    [ComVisible(false)]
    public class DecompressStream : Stream, IDisposable
    {
        bool _Disposed;
        /// <summary>
        /// Set to the reading algorithm; after Dispose it is null and forwarded calls throw
        /// NullReferenceException.
        /// </summary>
        IDecompressor _Algorithm;

        /// <summary>
        /// Creates a stream that reads the decompressed bytes of another stream.
        /// </summary>
        /// <param name="stream"> Stream that holds the compressed bytes. </param>
        /// <param name="algorithm"> Algorithm the bytes were compressed with. </param>
        public DecompressStream(Stream stream, Algorithm algorithm)
        {
            // Level 0: bzip2 takes it as its verbosity, and 0 prints nothing.
            switch (algorithm)
            {
                case Algorithm.None:
                    _Algorithm = new StoredDecompressor(stream, 0);
                    break;
                case Algorithm.Deflate:
                    _Algorithm = new DeflateDecompressor(stream, 0);
                    break;
                case Algorithm.BurrowsWheeler:
                    _Algorithm = new BwtDecompressor(stream, 0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("algorithm");
            }
        }

        /// <summary>
        /// Disposes this stream.
        /// </summary>
        public new void Dispose()
        {
            // Only the first Dispose closes and clears the algorithm.
            if (!_Disposed)
            {
                _Disposed = true;
                _Algorithm.Close();
                _Algorithm = null;
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanSeek
        {
            // Seeking is allowed when the underlying stream allows it, but it moves the compressed
            // stream, not the decompressed output.
            get { return _Algorithm.CanSeek; }
        }
        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="offset"> Zero-based offset.</param>
        /// <param name="origin"> Used when calling base method.</param>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return _Algorithm.Seek(offset, origin);
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override long Length
        {
            // Length is the algorithm's count of bytes handled, not a stream length.
            get { return _Algorithm.GetPosition(); }
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <param name="value">New length.</param>
        public virtual void SetLength(int value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="value">New length.</param>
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
        /// Override inherited method from Stream.
        /// </summary>
        public override void Close()
        {
            // Closes the algorithm only; base Stream.Close is not called.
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
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanRead
        { get { return true; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="buffer"> Buffer write the decompressed bytes to.</param>
        /// <param name="offset"> Zero-based offset.</param>
        /// <param name="count"> Number of bytes.</param>
        /// <returns></returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // May return fewer bytes than requested; 0 means end of data.
            return _Algorithm.Read(buffer, offset, count);
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanWrite
        { get { return false; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="buffer"> Buffer write the decompressed bytes to.</param>
        /// <param name="offset"> Zero-based offset.</param>
        /// <param name="count"> Number of bytes.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
