/*
 * Packs geometry arrays and texture image bytes one after another into a temporary file, recording
 * for each chunk its start and end byte offset so the records built from it can locate the data
 * later. A running byte count stands in for the stream position, so every offset returned depends
 * on all earlier writes. CommitAndGetFileName flushes and closes the stream, after which nothing
 * more can be added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RepoFileExporter.dataStructures
{
    // writes all meshes into a binary file
    class BinaryBuffer
    {
        readonly FileStream bufferStream;
        /// <summary>
        /// Number of bytes written so far, which is also the offset where the next chunk will
        /// start.
        /// </summary>
        long bufferCount;

        // returns true if the content is empty
        internal bool Empty { get { return bufferCount == 0; } }

        internal BinaryBuffer()
        {
            // GetTempFileName creates an empty file with a unique name; File.Create then opens
            // that same file for writing, truncating it.
            string filePath = Path.GetTempFileName();
            this.bufferStream = File.Create(filePath);
        }

        // adds a list as a byte array to the file/buffer
        // returns a list of the beginning and end offset of the written chunk
        private List<long> AddToBuffer<T>(List<T> obj, long size) where T : struct
        {
            List<long> offsets = new List<long>();
            // size is the byte width of one element, e.g. 6 doubles with size 8 give a 48-byte
            // array; BlockCopy copies raw bytes and only accepts arrays of primitive types.
            byte[] byteArray = new byte[obj.Count * size];
            Buffer.BlockCopy(obj.ToArray(), 0, byteArray, 0, byteArray.Length);
            // The returned pair is start and exclusive end, so a 48-byte chunk written when 100
            // bytes are already in the file yields 100 and 148.
            offsets.Add(this.bufferCount);
            this.bufferStream.Write(byteArray, 0, byteArray.Length);
            this.bufferCount += byteArray.Length;
            offsets.Add(this.bufferCount);
            return offsets;
        }

        internal GeometryRecord AddGeometryToBuffer(Geometry geometry)
        {
            GeometryRecord geometryRecord = new GeometryRecord();
            geometryRecord.nIndices = geometry.indices.Count;
            // vertices holds x, y, z as consecutive doubles, so 9 values count as 3 vertices.
            geometryRecord.nVertices = geometry.vertices.Count / 3;
            geometryRecord.vertexOffsets = this.AddToBuffer(geometry.vertices, sizeof(double));
            geometryRecord.triangleOffsets = this.AddToBuffer(geometry.indices, sizeof(uint));
            // Absent or empty normals and UVs get null offsets and take no space in the file.
            geometryRecord.normalOffsets = (geometry.vertNormals == null || geometry.vertNormals.Count <= 0)
                ? null
                : this.AddToBuffer(geometry.vertNormals, sizeof(float));
            geometryRecord.uvOffsets = (geometry.uv == null || geometry.uv.Count <= 0)
                ? null
                : this.AddToBuffer(geometry.uv, sizeof(float));

            geometryRecord.materialID = geometry.materialID;
            geometryRecord.primitive = geometry.primitive;

            return geometryRecord;
        }

        internal void AddTextureToBuffer(Texture texture)
        {
            List<long> imageBytesOffets = new List<long>();
            imageBytesOffets.Add(this.bufferCount);
            this.bufferStream.Write(texture.imageBytes, 0, texture.imageBytes.Length);
            this.bufferCount += texture.imageBytes.Length;
            imageBytesOffets.Add(this.bufferCount);
            texture.imageBytesOffets = imageBytesOffets;
        }

        // commits the buffer to file, returns the file path
        internal string CommitAndGetFileName()
        {
            this.bufferStream.Flush();
            this.bufferStream.Close();
            return this.bufferStream.Name;
        }
    }
}
