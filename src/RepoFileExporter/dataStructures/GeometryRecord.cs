/*
 * Describes where one geometry's data sits in the BIM binary buffer and writes that description as
 * a JSON object inside a node. Records are returned by BinaryBuffer.AddGeometryToBuffer while
 * BIMDataExporter serialises the nodes; the offset lists are filled there and only read here.
 */
using LitJson;
using RepoFileExporter.utility;
using System.Collections.Generic;

namespace RepoFileExporter.dataStructures
{
    public class GeometryRecord
    {
        internal List<long> triangleOffsets;
        internal List<long> vertexOffsets;
        internal List<long> normalOffsets;
        internal List<long> uvOffsets;

        internal Geometry.Primitive primitive = Geometry.Primitive.Triangle;

        internal int nIndices;
        internal int nVertices;

        internal int materialID = -1;

        /// <summary>
        /// Always writes the primitive type, both counts and the index and vertex offset lists. The
        /// normals, uv and material keys appear only when set, so readers must treat them as
        /// optional. The primitive is written as 3 or 2.
        /// </summary>
        internal void WriteGeometry(JsonWriter writer)
        {
            writer.WriteObjectStart();
            writer.WritePropertyName(LABEL_TYPE);
            writer.Write((int)this.primitive);
            writer.WritePropertyName(LABEL_NUM_INDICES);
            writer.Write(nIndices);
            writer.WritePropertyName(LABEL_NUM_VERTICES);
            writer.Write(nVertices);

            writer.WritePropertyName(LABEL_INDICES_RANGE);
            // triangleOffsets and vertexOffsets must be non-null, because JsonHelper enumerates
            // them.
            JsonHelper.WriteArray(writer, triangleOffsets);

            writer.WritePropertyName(LABEL_VERTICES_RANGE);
            JsonHelper.WriteArray(writer, vertexOffsets);

            if (normalOffsets != null)
            {
                writer.WritePropertyName(LABEL_NORMALS_RANGE);
                JsonHelper.WriteArray(writer, normalOffsets);
            }
            if (uvOffsets != null)
            {
                writer.WritePropertyName(LABEL_UV_RANGE);
                JsonHelper.WriteArray(writer, uvOffsets);
            }

            if (materialID >= 0)
            {
                writer.WritePropertyName(LABEL_MATERIAL_ID);
                writer.Write(materialID);
            }

            writer.WriteObjectEnd();
        }

        /// <summary>
        /// These key names appear in the .bim JSON, so changing one changes the file format.
        /// </summary>
        private static readonly string LABEL_NUM_INDICES = "numIndices";
        private static readonly string LABEL_NUM_VERTICES = "numVertices";

        private static readonly string LABEL_INDICES_RANGE = "indices";
        private static readonly string LABEL_VERTICES_RANGE = "vertices";
        private static readonly string LABEL_NORMALS_RANGE = "normals";

        private static readonly string LABEL_MATERIAL_ID = "material";
        private static readonly string LABEL_UV_RANGE = "uv";
        private static readonly string LABEL_TYPE = "primitive";

    }
}
