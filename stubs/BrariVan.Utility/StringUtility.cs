// Stand-in for StringUtility of the maker's BrariVan.Utility library, which can't be had here:
// layouts are stored as UTF-8 text, GZip-compressed, then Base64-encoded.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrariVan.Utility.Common
{
    public static class StringUtility
    {
        public static string CompressText(string text)
        {
            MemoryStream output = new MemoryStream();
            using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                zip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }

        /// <summary>
        /// Reverses CompressText. Text that is not Base64 throws FormatException.
        /// </summary>
        public static string DecompressText(string text)
        {
            byte[] bytes = Convert.FromBase64String(text);
            using (GZipStream zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
