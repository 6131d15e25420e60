/*
 * Writes the collected nodes, materials and textures as a gzip-compressed .bim file. ExportToFile
 * forces the .bim extension and calls WriteData, which first builds an uncompressed file in a
 * temporary location and then compresses it into the target. The uncompressed layout is the ASCII
 * version tag, then the header, then a JSON block, then the contents of the binary buffer.
 * Serialising the JSON is what fills the shared binaryBuffer with geometry and texture data, so it
 * must run before the buffer is checked or committed. The header is written after the JSON pass
 * because that pass records offsets and sizes into it.
 */
using LitJson;
using RepoFileExporter.dataStructures;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;


namespace RepoFileExporter
{
    public class BIMDataExporter : AbstractDataExporter
    {
        /// <summary>
        /// Written as the first bytes of the uncompressed file; its length also enters every JSON
        /// offset computed below.
        /// </summary>
        private static readonly string FILE_VERSION = "BIM004";
        private readonly BinaryBuffer binaryBuffer = new BinaryBuffer();

        /// <inheritdoc/>
        public override void ExportToFile(string filePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string dir = Path.GetDirectoryName(filePath);


            // Whatever extension the caller gave is replaced, so "model.ifc" becomes "model.bim"
            // in the same folder.
            filePath = Path.Combine(dir, fileName + ".bim");

            FileStream outStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            WriteData(outStream);

            outStream.Close();
        }

        /// <summary>
        /// Copies in 1024-byte chunks until Read returns 0 and returns the total byte count; both
        /// callers here ignore that count.
        /// </summary>
        private int CopyFileToStream(Stream outputStream, string filePath)
        {
            int bytesCopied = 0;
            using (var fileStream = File.OpenRead(filePath))
            {
                byte[] buffer = new byte[1024];
                int numBytes;
                while ((numBytes = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, numBytes);
                    bytesCopied += numBytes;
                }
            }
            return bytesCopied;
        }

        private void WriteData(Stream outputStream)
        {
            var tmpPath = WriteDataToTemporaryFile();

            // Disposing the GZipStream writes the compressed tail and closes the stream it wraps,
            // so the output is only complete once this block ends.
            using (var compressionStream = new GZipStream(outputStream, CompressionLevel.Optimal))
            {
                CopyFileToStream(compressionStream, tmpPath);
            }
            File.Delete(tmpPath);
        }


        private string WriteDataToTemporaryFile()
        {
            if (nodes.Count <= 0)
            {
                throw new RepoInvalidDataException("Cannot export an empty BIM file.");
            }

            // Path.GetTempFileName creates an empty file under a unique name, which this stream
            // then opens; that name is what gets returned to WriteData.
            FileStream outputStream = new FileStream(Path.GetTempFileName(), FileMode.OpenOrCreate);
            BinaryWriter writer = new BinaryWriter(outputStream);
            writer.Write(Encoding.ASCII.GetBytes(FILE_VERSION));
            // numChildren counts every node except one, the single root that AddNode permits.
            HeaderData metaHeaders = new HeaderData
            {
                numChildren = nodes.Count - 1
            };

            byte[] jsonData = SerialiseJSONData(metaHeaders);
            // jsonSize can only be set now, once the JSON text is complete.
            metaHeaders.jsonSize = jsonData.Length;

            // Checked after serialising because WriteNodes and WriteTextures are what add data to
            // the buffer.
            if (binaryBuffer.Empty)
            {
                throw new RepoInvalidDataException("Cannot export a file with no geometry.");
            }

            string fileName = binaryBuffer.CommitAndGetFileName();
            FileInfo fi = new FileInfo(fileName);
            metaHeaders.bufferSize = fi.Length;

            // Written only after jsonSize, bufferSize and the offsets recorded during
            // serialisation are all set.
            metaHeaders.WriteHeader(writer);

            writer.Write(jsonData);
            CopyFileToStream(outputStream, fileName);

            File.Delete(fileName);
            outputStream.Close();
            return outputStream.Name;
        }

        private byte[] SerialiseJSONData(HeaderData metaHeader)
        {
            var sb = new StringBuilder();
            JsonWriter writer = new JsonWriter(sb);
            writer.WriteObjectStart();

            List<int> sizes = new List<int>();
            writer.WritePropertyName("nodes");
            WriteNodes(writer, ref sizes, sb);
            // sizes[0] starts as the StringBuilder position where the node array opens; adding the
            // version tag and header lengths turns it into the byte offset of the first node from
            // the start of the uncompressed file, since ASCII encoding gives one byte per
            // character.
            sizes[0] += FILE_VERSION.Length + metaHeader.Size();

            WriteSizes(writer, sizes, metaHeader, sb);
            WriteMaterials(writer, metaHeader, sb);
            WriteTextures(writer, metaHeader, sb);

            writer.WriteObjectEnd();
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private void WriteTextures(JsonWriter writer, HeaderData metaHeader, StringBuilder sb)
        {
            // With no textures the key is not emitted at all, and textureStart and textureSize are
            // not set here.
            if (textures.Count == 0) return;

            writer.WritePropertyName("textures");
            int startLen = sb.Length;
            // Each start offset is computed the same way: JSON position just after the key, plus
            // Size(), plus the version tag length. For example, a 6-character tag, a header Size()
            // of 80 and the key ending at character 500 give a textureStart of 586.
            metaHeader.textureStart = startLen + metaHeader.Size() + FILE_VERSION.Length;
            writer.WriteArrayStart();
            foreach (var t in textures)
            {
                // Texture bytes are appended to the buffer here, after all the geometry that
                // WriteNodes added.
                binaryBuffer.AddTextureToBuffer(t);
                t.WriteTexture(writer);
            }
            writer.WriteArrayEnd();
            metaHeader.textureSize = sb.Length - startLen;
        }

        private void WriteMaterials(JsonWriter writer, HeaderData metaHeader, StringBuilder sb)
        {
            writer.WritePropertyName("materials");
            int startLen = sb.Length;
            metaHeader.matStart = startLen + metaHeader.Size() + FILE_VERSION.Length;
            writer.WriteArrayStart();
            foreach (var mat in materials)
            {
                mat.WriteMaterial(writer);
            }
            writer.WriteArrayEnd();
            metaHeader.matSize = sb.Length - startLen;
        }

        private void WriteSizes(JsonWriter writer, List<int> sizes, HeaderData metaHeader, StringBuilder sb)
        {
            writer.WritePropertyName("sizes");
            int startLen = sb.Length;
            metaHeader.sizesStart = startLen + metaHeader.Size() + FILE_VERSION.Length;
            writer.WriteArrayStart();
            foreach (var size in sizes) writer.Write(size);
            writer.WriteArrayEnd();
            metaHeader.sizesSize = sb.Length - startLen;
        }

        /// <summary>
        /// Fills sizes with the array's start position followed by the character length of each
        /// node's JSON, in node order. It also adds each node's geometry to the binary buffer, so
        /// that the node can reference the returned record.
        /// </summary>
        private void WriteNodes(JsonWriter writer, ref List<int> sizes, StringBuilder sb)
        {
            writer.WriteArrayStart();
            int prevLength = sb.Length;
            sizes.Add(prevLength);

            foreach (var node in nodes)
            {
                GeometryRecord geomEntry = node.geometry != null ? binaryBuffer.AddGeometryToBuffer(node.geometry) : null;

                node.WriteNode(writer, geomEntry);

                int currLength = sb.Length;
                sizes.Add(currLength - prevLength);
                // For example, if the array opens at 10 and the first node ends at 50, sizes gets
                // 40 and the next node is measured from 51, past the comma.
                prevLength = currLength + 1; // + 1 to account for the comma separating each entry
            }
            writer.WriteArrayEnd();
        }
    }
}
