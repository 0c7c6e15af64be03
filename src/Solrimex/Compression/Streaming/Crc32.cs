using System;

namespace Solrimex.Compression.Streaming
{
    /// <summary>
    /// This is a class for computing Cyclic Redundancy Check -- CRC-32 checksums.
    /// </summary>
    public class Crc32
    {
        /// <summary>
        /// Pointer to a 256-entry lookup table indexed by the low byte of (input byte XOR running
        /// CRC); UpdateCrc reads it for every byte.
        /// </summary>
        unsafe uint* Crc32Table;
        uint _crc32;

        /// <summary>
        /// Creates a checksum that starts at 0, using zlib's CRC-32 table.
        /// </summary>
        public unsafe Crc32()
        {
            Crc32Table = NativeCodec.CrcTable();
            _crc32 = 0;
        }

        /// <summary>
        /// Gets the current CRC-32 checksum.
        /// </summary>
        public uint Crc()
        {
            return _crc32;
        }

        /// <summary>
        /// Updates the CRC-32 checkum based on a buffer of data.
        /// </summary>
        /// <param name="buf"> Buffer to scan. </param>
        /// <param name="offset"> Offset in memory to start scanning. </param>
        /// <param name="numberByte"> Length to scan. </param>
        public unsafe void UpdateCrc(byte[] buf, int offset, int numberByte)
        {
            // The stored value is kept in its final, complemented form, so it is inverted on entry
            // and again on exit; this lets consecutive calls chain as if the data were one buffer.
            _crc32 = ~_crc32;
            if (numberByte >= 8)
            {
                // Number of full 8-byte groups; the unrolled loop below handles these. For 21
                // bytes this is 2 groups, leaving 5 bytes.
                uint groups = (uint)(numberByte >> 3);
                // Leaves only the remainder, numberByte mod 8; for 21 bytes this is 21 - 16 = 5.
                numberByte = -8 * (int)groups + numberByte;
                do
                {
                    unchecked
                    {
                        // Each step takes one byte: the table entry for the low byte of (byte XOR
                        // crc), XORed with crc shifted right by 8.
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        groups--;
                    }
                } while (groups > 0);
            }
            // Zero bytes, or an exact multiple of 8, skip this loop; the do-while would otherwise
            // run at least once.
            if (numberByte != 0)
                do
                {
                    unchecked
                    {
                        _crc32 = Crc32Table[(buf[offset] ^ _crc32) & 0xff] ^ (_crc32 >> 8);
                        offset++;
                        numberByte--;
                    }
                } while (numberByte != 0);
            // Undo the inversion from entry so Crc() returns the finished checksum.
            _crc32 = ~_crc32;
        }
    }
}
