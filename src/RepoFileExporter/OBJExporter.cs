/*
 * Writes the collected scene as a Wavefront OBJ file plus an MTL material file in a new folder
 * named after the target file, and copies each texture file beside them. For every node with
 * geometry, GenerateObj composes the node's transform with those of all its ancestors. It applies
 * that transform and then the fixed user-to-Repo transform to a copy of the mesh, builds a dotted
 * name from the ancestor chain and appends the mesh to the OBJ file. OBJ indices are 1-based and
 * shared across the whole file, so three counters passed by reference carry the running vertex, uv
 * and normal totals from one mesh to the next. Materials go to the MTL file after all meshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RepoFileExporter.dataStructures;
using System.IO;
using RepoFileExporter.utility;

namespace RepoFileExporter
{
    /// <inheritdoc />
    public class OBJDataExporter : AbstractDataExporter
    {
        /// <inheritdoc/>
        public override void ExportToFile(string filePath)
        {
            // Generate obj from nodes
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string outDir = Path.GetDirectoryName(filePath);
            // Output goes into a subfolder, so "out/model.bim" yields "out/model/model.obj" and
            // "out/model/model_mat.mtl".
            outDir = Path.Combine(outDir, fileName);

            GenerateObj(outDir, fileName);
        }


        /// <summary>
        /// Walks from the node up to the root, multiplying the accumulated matrix on the right by
        /// each node's own matrix and skipping nodes that have none. It is called with the
        /// identity, so a node with no transformed ancestors gets the identity back. Parents are
        /// looked up by ID, which AddNode makes equal to the list index.
        /// </summary>
        static List<double> GetTotalTransformForNode(Node currNode, List<Node> nodes, List<double> transform)
        {
            List<double> totalTransform = transform;

            // An empty accumulated list is passed up to the root unchanged.
            if (transform.Count > 0 && currNode.transformation != null)
            {
                totalTransform = MathFuncs.MatMult(transform, currNode.transformation);
            }

            if (currNode.parent != -1)
            {
                Node parent = nodes.Find(n => n.ID == currNode.parent);
                totalTransform = GetTotalTransformForNode(parent, nodes, totalTransform);
            }
            return totalTransform;
        }

        private static class OBJMathFuncs
        {
            /// <summary>
            /// Row-major 4x4 identity, the starting point for every node's accumulated transform.
            /// </summary>
            public static List<double> identityTransform = new List<double>() { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

            /// <summary>
            /// Treats a as a row-major 4x4 matrix and multiplies it by (x, y, z, w), keeping only
            /// the first three rows, with no division by w. Points use w = 1, so the translation in
            /// a[3], a[7] and a[11] applies; directions such as normals use w = 0 and are only
            /// rotated and scaled. For example, (1, 2, 3) with a[3] = 10 and otherwise identity
            /// gives (11, 2, 3) as a point and (1, 2, 3) as a direction.
            /// </summary>
            public static List<double> VectorMult(List<double> point, List<double> a, bool isPoint = true)
            {
                // Input of the wrong shape is returned as it is rather than rejected.
                if (point.Count != 3 || a.Count != 16) return point;

                List<double> homoPoint = new List<double>();
                homoPoint.Add(point[0]);
                homoPoint.Add(point[1]);
                homoPoint.Add(point[2]);
                if (isPoint)
                {
                    homoPoint.Add(1);
                }
                else
                {
                    homoPoint.Add(0);
                }

                List<double> result = new List<double>
                {
                    a[0] * homoPoint[0] + a[1] * homoPoint[1] + a[2] * homoPoint[2] + a[3] * homoPoint[3],
                    a[4] * homoPoint[0] + a[5] * homoPoint[1] + a[6] * homoPoint[2] + a[7] * homoPoint[3],
                    a[8] * homoPoint[0] + a[9] * homoPoint[1] + a[10] * homoPoint[2] + a[11] * homoPoint[3],
                };
                return result;
            }
            /// <summary>
            /// Returns a new Geometry; the input's vertex and normal lists are left unaltered,
            /// while its indices and uv lists are shared with the result.
            /// </summary>
            public static Geometry TransformBy(Geometry mesh, List<double> transform)
            {
                if (mesh == null) return null;

                List<double> newVertices = new List<double>();
                List<float> newNormals = mesh.vertNormals == null ? null : new List<float>();

                for (int i = 0; i < mesh.vertices.Count; i += 3)
                {
                    List<double> vertex = new List<double>();
                    vertex.Add(mesh.vertices[i]);
                    vertex.Add(mesh.vertices[i + 1]);
                    vertex.Add(mesh.vertices[i + 2]);
                    newVertices.AddRange(VectorMult(vertex, transform));
                    
                    // Normals are transformed by the same matrix as the vertices, as directions,
                    // and are not renormalised.
                    if (mesh.vertNormals?.Count > 0)
                    {
                        List<float> normal = new List<float>();
                        normal.Add(mesh.vertNormals[i]);
                        normal.Add(mesh.vertNormals[i + 1]);
                        normal.Add(mesh.vertNormals[i + 2]);
                        newNormals.AddRange(VectorMult(normal.ConvertAll(f => (double)f), transform, false).ConvertAll(d => (float)d));
                    }
                }

                // Line meshes are rebuilt through CreateLineGeometry, which carries no normals or
                // uvs.
                if (mesh.primitive != Geometry.Primitive.Triangle)
                {
                    return Geometry.CreateLineGeometry(newVertices, mesh.indices, mesh.materialID);
                }
                else
                {
                    return Geometry.CreateTriangulatedGeometry(newVertices, mesh.indices, newNormals, mesh.uv, mesh.materialID);
                }
            }
        }


        /// <summary>
        /// Formats doubles and floats with three decimals and a '.' separator whatever the current
        /// culture, so 1.23456 becomes "1.235"; other types use their own ToString.
        /// </summary>
        static string PrntNo<T>(T currVal)
        {
            Type t = currVal.GetType();
            if (t == typeof(Double) || t == typeof(float))
            {
                return String.Format(CultureInfo.InvariantCulture, "{0:0.000}", currVal);
            }
            else
            {
                return currVal.ToString();
            }
        }

        /// <summary>
        /// Appends one mesh as a group: its v, vn and vt lines, then one f or l element per
        /// primitive. The ref counters hold how many v, vt and vn lines earlier meshes wrote, and
        /// this mesh's counts are added to them at the end.
        /// </summary>
        static void AppendMeshEntryToObjFile(Geometry mesh, string meshName, string objFilePath, ref uint vertStartIdx, ref uint uvStartIdx, ref uint normStartIdx)
        {
            // Create geometry lines
            using (StreamWriter outfile = new StreamWriter(objFilePath, true))
            {
                // Write vertices
                for (int i = 0; i < mesh.vertices.Count; i += 3)
                {
                    outfile.Write("v " + PrntNo(mesh.vertices[i])     + " "
                                       + PrntNo(mesh.vertices[i + 1]) + " "
                                       + PrntNo(mesh.vertices[i + 2]) 
                                       + "\n");
                }
                outfile.Write("\n");


                if (mesh.vertNormals?.Count > 0)
                {
                    // write normals
                    for (int i = 0; i < mesh.vertNormals.Count; i += 3)
                    {
                        outfile.Write("vn " + PrntNo(mesh.vertNormals[i]) + " "
                                        + PrntNo(mesh.vertNormals[i + 1]) + " "
                                        + PrntNo(mesh.vertNormals[i + 2])
                                        + "\n");
                    }
                    outfile.Write("\n");
                }

                if (mesh.uv?.Count > 0)
                {
                    // write uv
                    for (int i = 0; i < mesh.uv.Count; i += 2)
                    {
                        outfile.Write("vt " + PrntNo(mesh.uv[i]) + " "
                                        + PrntNo(mesh.uv[i + 1])
                                        + "\n");
                    }
                    outfile.Write("\n");
                }


                outfile.Write("g " + meshName + "\n");

                if (mesh.materialID != -1)
                {
                    outfile.Write("usemtl mat" + mesh.materialID + "\n");
                }

                // Turns smoothing groups off for this group.
                outfile.Write("s off\n");

                // Matches the enum values in Geometry: 3 indices per triangle, 2 per line.
                int indicesPerPrimitive = 0;
                if (mesh.primitive == Geometry.Primitive.Triangle)
                {
                    indicesPerPrimitive = 3;
                }
                else if (mesh.primitive == Geometry.Primitive.Line){
                    indicesPerPrimitive = 2;
                }

                for (int i = 0; i < mesh.indices.Count;)
                {
                    List<uint> vertexList = new List<uint>();
                    List<uint> uvList = new List<uint>();
                    List<uint> normalList = new List<uint>();

                    for (int j = 0; j < indicesPerPrimitive; j++)
                    {
                        // OBJ references are 1-based and count across the whole file, so local
                        // index 0 in a mesh written after one with 4 vertices becomes 5. The same
                        // local index is used for the uv and the normal because both are stored
                        // per vertex.
                        vertexList.Add(mesh.indices[i + j] + 1 + vertStartIdx);
                        uvList.Add(mesh.indices[i + j] + 1 + uvStartIdx);
                        normalList.Add(mesh.indices[i + j] + 1 + normStartIdx);
                    }

                    string lineString = "";
                    if (mesh.primitive == Geometry.Primitive.Triangle)
                    {
                        lineString = "f ";
                    }
                    else if (mesh.primitive == Geometry.Primitive.Line)
                    {
                        lineString = "l ";
                    }
                    for (int j = 0; j < vertexList.Count; j++)
                    {
                        // Each corner is written as v/vt/vn; a missing uv leaves the middle field
                        // empty (v//vn), and missing normals leave the last field empty.
                        lineString += vertexList[j] + "/";
                        if (mesh.uv?.Count > 0)
                        {
                            lineString +=  uvList[j] + "/";
                        }
                        else
                        {
                            lineString += "/";
                        }
                        if (mesh.vertNormals?.Count > 0)
                        {
                            lineString += normalList[j] + " ";
                        }
                        else
                        {
                            lineString += " ";
                        }
                    }
                    outfile.Write(lineString + "\n");
                    i += indicesPerPrimitive;
                }
                outfile.Write("\n");

                // The counters advance by this mesh's vertex, uv-pair and normal totals; a null uv
                // or normal list adds nothing.
                vertStartIdx += (uint)(mesh.vertices.Count / 3);
                if (mesh.uv != null )
                {
                    uvStartIdx += (uint)(mesh.uv.Count / 2);
                }
                if (mesh.vertNormals != null)
                {
                    normStartIdx += (uint)(mesh.vertNormals.Count / 3);
                }

            }
            
 
        }

        /// <summary>
        /// Writes one newmtl block named mat&lt;id&gt;, the same name that AppendMeshEntryToObjFile
        /// uses in usemtl.
        /// </summary>
        private void AppendMatToMtlFile(Material mat, string mtlFilePath)
        {
            string spacing = "    ";
            using (StreamWriter outfile = new StreamWriter(mtlFilePath, true))
            {
                outfile.Write("newmtl mat" + mat.materialId + "\n");

                string diffString = spacing + "Kd";
                // Only the RGB part of diffuse goes to Kd; opacity is written separately as d.
                for (int i = 0; i < 3; i++) { diffString += " " + mat.diffuse[i].ToString(CultureInfo.InvariantCulture); }
                outfile.Write(diffString + "\n");

                if (mat.specular != null)
                {
                    string specString = spacing + "Ks";
                    for (int i = 0; i < 3; i++) { specString += " " + mat.specular[i].ToString(CultureInfo.InvariantCulture); }
                    outfile.Write(specString + "\n");
                }

                // Shininess is scaled by 1000, so 0.25 is written as Ns 250, and d is the opacity,
                // one minus transparency.
                outfile.Write(spacing + "Ns " + (mat.shininess * 1000).ToString(CultureInfo.InvariantCulture) + "\n");
                outfile.Write(spacing + "d " + (1.0 - mat.transparency).ToString(CultureInfo.InvariantCulture) + "\n");
                outfile.Write(spacing + "illum 4\n");

                if (mat.textureId >= 0)
                {
                    // Refers to the texture by its file name alone; GenerateObj copies the file
                    // under that name into the same folder.
                    outfile.Write(spacing + "map_Kd " + textures[mat.textureId].filename + "\n");
                }
                if (mat.lineWeight > 0)
                {
                    // MTL has no line-weight keyword, so the weight is kept as a comment line.
                    outfile.Write(spacing + "# line weight :" + mat.lineWeight + "\n");
                }
            }
        }

        /// <summary>
        /// Creates or truncates the OBJ file; mtllib takes the bare MTL file name because both
        /// files share one folder.
        /// </summary>
        private static void GenerateObjFileHeader(string objFilePath, string mtlFileName = null)
        {
            // This is the header of the obj file. There's a reference to the mtl file
            // containing the materials and textures
            using (StreamWriter outfile = new StreamWriter(objFilePath))
            {
                if (mtlFileName != null)
                {
                    outfile.Write("mtllib " + mtlFileName + "\n");
                }
                outfile.Write("\n");
            }
        }

        /// <summary>
        /// Prepends each named ancestor's name, with spaces replaced by underscores and joined by
        /// dots, up to the root; ancestors with an empty name are skipped. For example, root
        /// "Site", parent "Level 1" and node "Wall A" give "Site.Level_1.Wall_A".
        /// </summary>
        private void GetHeirarchicalName(Node node, ref string name)
        {
            if (node.parent != -1)
            {
                Node parent = nodes.FirstOrDefault(n => n.ID == node.parent);
                if (parent != null && parent.Name != "")
                {
                    name =  name == "" ? parent.Name.Replace(" ", "_") : parent.Name.Replace(" ", "_") + "." + name;
                }
                GetHeirarchicalName(parent, ref name);
            }
        }

        void GenerateObj(string outDir, string fileName)
        {
            if (!Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            string mtlFileName = fileName + "_mat.mtl";
            string mtlFilePath = Path.Combine(outDir, mtlFileName);
            string objFileName = fileName + ".obj";
            string objFilePath = Path.Combine(outDir, objFileName);

            // The MTL file is only ever opened for appending, so files left from a previous export
            // are removed first.
            if (File.Exists(objFilePath))
            {
                File.Delete(objFilePath);
            }
            if (File.Exists(mtlFilePath))
            {
                File.Delete(mtlFilePath);
            }

            // Running totals of the v, vt and vn lines written so far, shared across all meshes
            // through ref.
            uint vertCount = 0, uvCount = 0, normCount = 0;

            GenerateObjFileHeader(objFilePath, mtlFileName);

            foreach (var node in nodes)
            {
                if (node.geometry != null)
                {
                    // TransformBy works on copies, so node.geometry stays in the user's
                    // coordinates and a second export starts from the same data.
                    List<double> totalTransform = GetTotalTransformForNode(node, nodes, OBJMathFuncs.identityTransform);
                    Geometry mesh = OBJMathFuncs.TransformBy(node.geometry, totalTransform);

                    // Export to the Repo world coordinate system
                    mesh = OBJMathFuncs.TransformBy(mesh, MathFuncs.userToRepoTransform);

                    string name = node.Name?.Replace(" ", "_");

                    GetHeirarchicalName(node, ref name);

                    AppendMeshEntryToObjFile(mesh, name, objFilePath, ref vertCount, ref uvCount, ref normCount);
                }
            }

            // Every material is written, including any that no mesh references and the default one
            // that AddNode may have created.
            foreach (var mat in materials)
            {
                AppendMatToMtlFile(mat, mtlFilePath);
            }

            foreach (var tex in textures)
            {
                // Overwrites any file of the same name already in the output folder.
                File.Copy(tex.filePath, Path.Combine(outDir, tex.filename), true);
            }

        }

    }

}
