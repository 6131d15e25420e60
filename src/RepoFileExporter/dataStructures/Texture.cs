/*
 * Carries one texture's image bytes and dimensions, and writes its description as a JSON object
 * whose imageBytes entry is the byte range where BinaryBuffer stored the image.
 */
using LitJson;
using RepoFileExporter.utility;
using System.Collections.Generic;
using System.IO;

namespace RepoFileExporter.dataStructures
{
    class Texture
    {
        internal string filePath;
        internal string filename;
        internal int height;
        internal int width;
        internal int nImageBytes;
        internal int id;
        internal byte[] imageBytes;
        /// <summary>
        /// Start and end offset in the binary buffer, set by BinaryBuffer.AddTextureToBuffer; that
        /// call has to come before WriteTexture so the range is there to write.
        /// </summary>
        internal List<long> imageBytesOffets;

        internal Texture(int id, string filePath, int width, int height, byte[] imageBytes)
        {
            this.id = id;
            this.filePath = filePath;
            // Only the file name part is kept, e.g. textures/wood.png gives wood.png.
            this.filename = Path.GetFileName(filePath);
            this.height = height;
            this.width = width;
            this.imageBytes = imageBytes;
            // nImageBytes is the length of the array as passed in, which equals end minus start of
            // the range the buffer records for it.
            this.nImageBytes = imageBytes.Length;
        }

        private static readonly string LABEL_ID = "id";
        private static readonly string LABEL_FILENAME = "filename";
        private static readonly string LABEL_HEIGHT = "height";
        private static readonly string LABEL_WIDTH = "width";
        private static readonly string LABEL_NUM_IMAGE_BYTES = "numImageBytes";
        private static readonly string LABEL_IMAGE_BYTES_RANGE = "imageBytes";

        internal void WriteTexture(JsonWriter writer)
        {
            writer.WriteObjectStart();
            writer.WritePropertyName(LABEL_ID);
            writer.Write(this.id);
            writer.WritePropertyName(LABEL_FILENAME);
            writer.Write(this.filename);
            writer.WritePropertyName(LABEL_NUM_IMAGE_BYTES);
            writer.Write(this.nImageBytes);
            writer.WritePropertyName(LABEL_HEIGHT);
            writer.Write(this.height);
            writer.WritePropertyName(LABEL_WIDTH);
            writer.Write(this.width);
            writer.WritePropertyName(LABEL_IMAGE_BYTES_RANGE);
            JsonHelper.WriteArray(writer, this.imageBytesOffets);
            writer.WriteObjectEnd();
        }
    }
}
