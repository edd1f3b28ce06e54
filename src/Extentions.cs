/*
 * Adds ZPackage extension methods that replace a package's contents in place with their compressed
 * or decompressed bytes, using Utils for the transform.
 */
using System.IO.Compression;

namespace PriteTix
{
    public static class EXTENTIONS
    {
        public static void Compress(this ZPackage pkg)
        {
            byte[] data = pkg.GetArray();
            byte[] compBuffer = Utils.Compress(data);
            pkg.Clear();
            pkg.m_writer.Write(compBuffer);
        }

        public static void Decompress(this ZPackage pkg)
        {
            byte[] compBuffer = pkg.GetArray();
            byte[] data = Utils.Decompress(compBuffer);
            pkg.Clear();
            pkg.m_writer.Write(data);
            // Rewinds so the restored bytes can be read from the start.
            pkg.m_stream.Position = 0;
        }
    }
}
