/*
 * Holds one mesh as flat lists: vertices as x, y, z triples, indices into those vertices, and
 * optionally one normal triple and one u, v pair per vertex. Instances come only from the two
 * static factories, which go through the private constructor that checks list lengths before
 * storing them. The lists are stored as given, not copied, so changes the caller makes later show
 * through.
 */
using System.Collections.Generic;

namespace RepoFileExporter.dataStructures
{
    public class Geometry
    {
        public List<uint> indices;
        public List<double> vertices;
        public List<float> vertNormals;
        public List<float> uv;

        public Primitive primitive;
        /// <summary>
        /// -1 means no material; AddNode replaces it with the default material's ID.
        /// </summary>
        public int materialID = -1;

        /// <summary>
        /// Each value equals the number of indices per primitive, and GeometryRecord writes it into
        /// the JSON as that number.
        /// </summary>
        public enum Primitive
        {
            Triangle = 3,
            Line = 2
        }

        public static Geometry CreateTriangulatedGeometry(
            List<double> vertices
          , List<uint> indices
          , List<float> normals = null
          , List<float> uv = null
          , int materialID = -1)
        {
            return new Geometry(vertices, indices, normals, uv, materialID, Primitive.Triangle);
        }

        public static Geometry CreateLineGeometry(
                                List<double> vertices
                              , List<uint> indices
                              , int materialID = -1)
        {
            // Lines never carry normals or uvs.
            return new Geometry(vertices, indices, null, null, materialID, Primitive.Line);
        }

        private Geometry(List<double> vertices
                       , List<uint> indices
                       , List<float> normals = null
                       , List<float> uv = null
                       , int materialID = -1
                       , Primitive primitive = Primitive.Triangle)
        {
            // For example, four vertices need exactly 12 doubles, and with them 12 normal floats
            // and 8 uv floats.
            if (vertices == null || vertices.Count == 0 || vertices.Count % 3 != 0)
            {
                throw new RepoInvalidDataException("Invalid vertices length");
            }
            if (indices == null || indices.Count == 0)
            {
                throw new RepoInvalidDataException("Invalid indices length - indices cannot be null or empty");
            }
            if (primitive == Primitive.Triangle && indices.Count % 3 != 0)
            {
                throw new RepoInvalidDataException("Invalid indices length - there should be 3 indices per triangle");
            }
            if (primitive == Primitive.Line && indices.Count % 2 != 0)
            {
                throw new RepoInvalidDataException("Invalid indices length - there should be 2 indices per line");
            }
            // Normal and uv lengths are only checked for triangles; lines get null for both
            // anyway.
            if (primitive != Primitive.Line)
            {
                if (normals != null && vertices.Count != normals.Count)
                {
                    throw new RepoInvalidDataException("Invalid normals length - normals should be the same length as vertices");
                }
                if (uv != null && uv.Count != (vertices.Count / 3) * 2)
                {
                    throw new RepoInvalidDataException("Invalid uvs length - uvs should be 2/3 of the length of the vertex array.");
                }
            }

            this.indices = indices;
            this.vertices = vertices;
            this.vertNormals = normals;
            this.materialID = materialID;
            this.uv = uv;
            this.primitive = primitive;
        }
    }
}
