using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Solrimex.Compression.Streaming
{
    /// <summary>
    /// Stream wrapper that computes a CRC-32 checksum of the bytes read or written.
    /// </summary>
    [ComVisible(false)]
    public class Crc32Stream : Stream, IDisposable
    {
        bool _Disposed;
        /// <summary>
        /// Wrapped stream; every read and write passes through to it unchanged.
        /// </summary>
        Stream _Stream;
        /// <summary>
        /// Running checksum for bytes in both directions; reads and writes feed the same value.
        /// </summary>
        Crc32 _Crc;

        /// <summary>
        /// Wraps a stream with a new CRC-32 checksum.
        /// </summary>
        /// <param name="stream"> Stream to read from or write to. </param>
        public Crc32Stream(Stream stream)
        {
            _Stream = stream;
            _Crc = new Crc32();
        }

        /// <summary>
        /// Disposes this Stream.
        /// </summary>
        public new void Dispose()
        {
            // Clearing the checksum makes later Crc, Read and Write calls throw
            // NullReferenceException; the wrapped stream stays open.
            if (!_Disposed)
            {
                _Disposed = true;
                _Crc = null;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Returns the current CRC-32 checksum.
        /// </summary>
        /// <returns></returns>
        public uint Crc()
        {
            return _Crc.Crc();
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanRead { get { return _Stream.CanRead; } }

        /// <summary>
        /// Override inherited method from Stream. Updates CRC checksum.
        /// </summary>
        /// <param name="buffer"> Buffer of bytes to be read. </param>
        /// <param name="offset"> Zero-based offset. </param>
        /// <param name="count"> Number of byte.</param>
        /// <returns></returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // The checksum covers only the bytes actually read, not the requested count.
            int read = _Stream.Read(buffer, offset, count);
            _Crc.UpdateCrc(buffer, offset, read);
            return read;
        }

        /// <summary>
        /// Override inherited method from Stream. Updates CRC checksum.
        /// </summary>
        /// <returns> Byte value. </returns>
        public override int ReadByte()
        {
            int value = _Stream.ReadByte();
            // -1 means end of stream and must not enter the checksum.
            if (value >= 0)
            {
                _Crc.UpdateCrc(new byte[] { (byte)value }, 0, 1);
            }
            return value;
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanSeek { get { return _Stream.CanSeek; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="offset"> Zero based offset. </param>
        /// <param name="origin"> Used when calling inherited method. </param>
        /// <returns></returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            // Seeking or setting Position does not reset or adjust the checksum, which covers
            // bytes in the order they passed, not file position.
            return _Stream.Seek(offset, origin);
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override long Length
        {
            get { return _Stream.Length; }
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        /// <param name="value"> New length of stream. </param>
        public override void SetLength(long value)
        {
            _Stream.SetLength(value);
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override long Position
        {
            get
            {
                return _Stream.Position;
            }
            set
            {
                _Stream.Position = value;
            }
        }

        /// <summary>
        /// Override inherited property from Stream.
        /// </summary>
        public override bool CanWrite
        { get { return _Stream.CanWrite; } }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        public override void Close()
        {
            // Close only flushes; the wrapped stream stays open and must be closed by its owner.
            Flush();
        }

        /// <summary>
        /// Override inherited method from Stream.
        /// </summary>
        public override void Flush()
        {
            _Stream.Flush();
        }

        /// <summary>
        /// Override inherited method from Stream. Updates CRC checksum.
        /// </summary>
        /// <param name="buffer"> Buffer of bytes to write. </param>
        /// <param name="offset"> Zero-based offset. </param>
        /// <param name="count"> Number of byte. </param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The checksum is updated before the write, so if Write throws, it already includes
            // those bytes.
            _Crc.UpdateCrc(buffer, offset, count);
            _Stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Override inherited method from Stream. Updates CRC checksum.
        /// </summary>
        /// <param name="value"> Byte value. </param>
        public override void WriteByte(byte value)
        {
            _Crc.UpdateCrc(new byte[] { value }, 0, 1);
            _Stream.WriteByte(value);
        }
    }
}
