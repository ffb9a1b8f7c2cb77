/*
 * Inflates a gzip byte array entirely in memory. Invalid data makes the copy throw, and the using
 * blocks dispose both streams in either case.
 */
using System.IO;
using System.IO.Compression;

namespace App.Chat
{
    public static class ContentDecoder
    {
        /// <summary>Unpacks content that the server sends gzip-compressed.</summary>
        public static byte[] Decompress(byte[] data)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
