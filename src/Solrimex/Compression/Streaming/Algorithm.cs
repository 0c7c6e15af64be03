namespace Solrimex.Compression.Streaming
{
    /// <summary>
    /// Compression algorithm used by a stream.
    /// </summary>
    public enum Algorithm : int
    {
        /// <summary>
        /// Block-sorting compression based on the Burrows-Wheeler transform.
        /// </summary>
        BurrowsWheeler = 102,

        /// <summary>
        /// Deflate compression.
        /// </summary>
        Deflate = 101,

        /// <summary>
        /// Data is stored without compression.
        /// </summary>
        None = 100,
    }
}
