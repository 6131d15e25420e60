/*
 * Holds the sizes and byte ranges that describe the exported file's sections, writes them as one
 * fixed block of little-endian 64-bit integers through BinaryWriter, and echoes each value to the
 * console.
 */
using System;
using System.IO;

namespace RepoFileExporter.dataStructures
{
    class HeaderData
    {
        internal long jsonSize;
        internal long bufferSize;

        internal long sizesStart;
        internal long sizesSize;

        internal long matStart;
        internal long matSize;

        internal long textureStart;
        internal long textureSize;

        internal long numChildren;

        internal void WriteHeader(BinaryWriter writer)
        {
            writer.Write(jsonSize);
            writer.Write(bufferSize);
            writer.Write(sizesStart);
            writer.Write(sizesSize);
            writer.Write(matStart);
            writer.Write(matSize);
            // numChildren is written between the material range and the texture range, not in
            // declaration order, and a reader has to follow this write order.
            writer.Write(numChildren);
            writer.Write(textureStart);
            writer.Write(textureSize);

            Console.WriteLine("headerSize: " + jsonSize);
            Console.WriteLine("bufferSize: " + bufferSize);
            Console.WriteLine("sizesStart: " + sizesStart);
            Console.WriteLine("sizesSize: " + sizesSize);
            Console.WriteLine("matStart: " + matStart);
            Console.WriteLine("matSize: " + matSize);
            Console.WriteLine("numChildren: " + numChildren);
            Console.WriteLine("textureStart: " + textureStart);
            Console.WriteLine("textureSize: " + textureSize);
        }

        internal int Size()
        {
            // Nine longs of 8 bytes each give 72 bytes, matching the nine writes in WriteHeader.
            return sizeof(long) * 9;
        }
    }
}
