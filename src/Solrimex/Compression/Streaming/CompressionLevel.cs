namespace Solrimex.Compression.Streaming
{
    /// <summary>
    /// Options that affect compression.
    /// </summary>
    public enum CompressionLevel : int
    {
        /// <summary>
        /// Strongest and slowest compression; its value is 9.
        /// </summary>
        MaximumCompression = 9,

        /// <summary>
        /// Favours compression ratio over speed; its value is 8.
        /// </summary>
        PreferCompression = 8,

        /// <summary>
        /// A good tradeoff between compression speed and compression ratio; its value is 6.
        /// </summary>
        Normal = 6,

        /// <summary>
        /// Favours speed over compression ratio; its value is 4.
        /// </summary>
        PreferSpeed = 4,

        /// <summary>
        /// Fastest and weakest compression; its value is 1.
        /// </summary>
        MaximumSpeed = 1,
    }
}
