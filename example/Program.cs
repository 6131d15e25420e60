/*
 * Builds the same small textured scene twice, once in each exporter, and writes the first to
 * model.bim and the second to model.obj in the folder named by the first argument, using the image
 * path from the second argument as the texture. FillScene adds things in the order their ids are
 * needed. Textures come first, then materials that point to a texture id, then the root node, then
 * child nodes that point to their parent's id and to material ids.
 */
using System.Collections.Generic;
using System.IO;
using RepoFileExporter;
using RepoFileExporter.dataStructures;

namespace Example
{
    /// <summary>
    /// 
    /// Builds one small scene with RepoFileExporter's public calls and exports it
    /// to OUTPUT_FOLDER/model.bim and to OUTPUT_FOLDER/model.obj
    /// 
    /// Usage: Example.exe OUTPUT_FOLDER IMAGE_FILE
    /// 
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string outputFolder = args[0];
            string imageFile = args[1];

            AbstractDataExporter bimExporter = new BIMDataExporter();
            FillScene(bimExporter, imageFile);
            bimExporter.ExportToFile(Path.Combine(outputFolder, "model.bim"));

            AbstractDataExporter objExporter = new OBJDataExporter();
            FillScene(objExporter, imageFile);
            objExporter.ExportToFile(Path.Combine(outputFolder, "model.obj"));
        }

        static void FillScene(AbstractDataExporter exporter, string imageFile)
        {
            int textureId = exporter.AddTexture(imageFile);
            int texturedMat = exporter.AddMaterial(new List<float>() { 1.0f, 1.0f, 1.0f, 1.0f }, textureId: textureId);
            exporter.AddMaterial(new List<float>() { 0.8f, 0.1f, 0.1f, 1.0f });
            int lineMat = exporter.AddMaterial(new List<float>() { 0.0f, 0.0f, 0.0f, 1.0f }, lineWeight: 2);

            int root = exporter.AddNode("site");

            // Row-major 4x4 matrix whose fourth entry moves the wall 5 units along x.
            var translation = new List<double>() { 1, 0, 0, 5, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            var metadata = new Dictionary<string, RepoVariant>()
            {
                { "Level", RepoVariant.Int(1) },
                { "Category", RepoVariant.String("Walls") },
                { "Area", RepoVariant.Double(12.5) },
                { "Load Bearing", RepoVariant.Boolean(true) }
            };
            int wall = exporter.AddNode("basic wall", root, translation, metadata: metadata);

            // a 1x1 square in the XY plane, as two triangles with normals and uv, and as its outline
            var vertices = new List<double>() { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 };
            var normals = new List<float>() { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 };
            var uv = new List<float>() { 0, 0, 1, 0, 1, 1, 0, 1 };
            // Two triangles, (0, 1, 2) and (0, 2, 3), over the four vertices; normals hold three
            // values and uv two values for each vertex, in the same order.
            var triangles = new List<uint>() { 0, 1, 2, 0, 2, 3 };
            exporter.AddNode("face", wall, geometry: Geometry.CreateTriangulatedGeometry(vertices, triangles, normals, uv, texturedMat));

            // Index pairs, one per edge, trace the square's four sides in the black material with
            // line weight 2.
            var lines = new List<uint>() { 0, 1, 1, 2, 2, 3, 3, 0 };
            exporter.AddNode("outline", wall, geometry: Geometry.CreateLineGeometry(vertices, lines, lineMat));
        }
    }
}
