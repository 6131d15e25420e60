/*
 * Tests both exporters end to end: each builds a small scene, writes it into a temporary folder
 * and reads the output back. Each test instance creates that folder and Dispose deletes it.
 * BimFile unzips a .bim file and splits it into header, JSON and binary buffer, so the tests can
 * follow every offset the header and JSON give and compare what they point to with the parsed
 * JSON. The OBJ test reads the .obj and .mtl text lines instead, and exports under a culture that
 * writes decimal commas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using RepoFileExporter.dataStructures;
using Xunit;

namespace RepoFileExporter.Tests
{
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// A random folder name for each instance; xUnit builds a new instance for every test, so
        /// tests never share output files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private static readonly List<double> vertices = new List<double>() { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        private static readonly List<uint> triangle = new List<uint>() { 0, 1, 2 };
        private static readonly List<float> normals = new List<float>() { 0, 0, 1, 0, 0, 1, 0, 0, 1 };
        private static readonly List<float> uv = new List<float>() { 0, 0, 1, 0, 0, 1 };
        /// <summary>
        /// Row-major translation by (5, 6, 7).
        /// </summary>
        private static readonly List<double> translation = new List<double>() { 1, 0, 0, 5, 0, 1, 0, 6, 0, 0, 1, 7, 0, 0, 0, 1 };
        /// <summary>
        /// Row-major rotation that takes (x, y, z) to (-y, x, z).
        /// </summary>
        private static readonly List<double> quarterTurnAboutZ = new List<double>() { 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public ExportTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BimExportWritesSectionsNodesAndBufferAsTheHeaderDescribes()
        {
            var exporter = new BIMDataExporter();
            byte[] imageBytes = { 7, 1, 2, 3, 4 };
            int texture = exporter.AddTexture("wall.png", imageBytes, 2, 3);
            int material = exporter.AddMaterial(new List<float>() { 0.5f, 0.25f, 1, 1 }, textureId: texture);
            int root = exporter.AddNode("root", transformation: translation);
            var metadata = new Dictionary<string, RepoVariant>()
            {
                { "Area", RepoVariant.Double(12.5) }, { "Level", RepoVariant.Int(3) },
                { "Category", RepoVariant.String("Walls") }, { "External", RepoVariant.Boolean(true) }
            };
            int child = exporter.AddNode("child", root, translation, metadata: metadata);
            exporter.AddNode("mesh", child, geometry: Geometry.CreateTriangulatedGeometry(vertices, triangle, normals, uv, material));
            exporter.AddNode("lines", child, geometry: Geometry.CreateLineGeometry(vertices, new List<uint>() { 0, 1 }, material));
            exporter.AddNode("plain", child, geometry: Geometry.CreateTriangulatedGeometry(vertices, triangle));

            exporter.ExportToFile(Path.Combine(dir, "model.bim"));
            var bim = new BimFile(Path.Combine(dir, "model.bim"));

            // Header longs as used here: 0 is the JSON length and 1 the buffer length. Then come
            // offset and size pairs for sizes (2, 3), materials (4, 5) and textures (7, 8), with
            // offsets counted from the start of the unzipped file.
            Assert.Equal(bim.buffer.Length, bim.header[1]);
            Assert.Equal(4, bim.header[6]);
            Assert.True(JToken.DeepEquals(bim.json["sizes"], bim.Section(bim.header[2], bim.header[3])));
            Assert.True(JToken.DeepEquals(bim.json["materials"], bim.Section(bim.header[4], bim.header[5])));
            Assert.True(JToken.DeepEquals(bim.json["textures"], bim.Section(bim.header[7], bim.header[8])));

            var nodes = (JArray)bim.json["nodes"];
            var sizes = bim.json["sizes"].ToObject<long[]>();
            // sizes holds the file offset of the first node, followed by one length per node.
            Assert.Equal(nodes.Count + 1, sizes.Length);
            long offset = sizes[0];
            for (int i = 0; i < nodes.Count; i++)
            {
                Assert.True(JToken.DeepEquals(nodes[i], bim.Section(offset, sizes[i + 1])));
                // The extra 1 steps over the comma between one node's compact JSON and the next.
                offset += sizes[i + 1] + 1;
            }

            // the root's own transformation first, then Z-up to Y-up
            Assert.Equal(new double[] { 1, 0, 0, 5, 0, 0, 1, 7, 0, -1, 0, -6, 0, 0, 0, 1 }, nodes[0]["transformation"].ToObject<double[]>());
            // In the root's expected matrix, row 1 is the translation's row 2 (0, 0, 1, 7) and row
            // 2 is its negated row 1 (0, -1, 0, -6), as the Z-up to Y-up product gives; the root
            // alone has no parent.
            Assert.Null(nodes[0]["parent"]);
            // Only the root gets the turn, so the child's matrix comes back as given. Parents are
            // indices into nodes: 0, 1, 1, 1 hangs the child off the root and the three geometry
            // nodes off the child.
            Assert.Equal(translation, nodes[1]["transformation"].ToObject<List<double>>());
            Assert.Equal(new[] { 0, 1, 1, 1 }, nodes.Skip(1).Select(n => (int)n["parent"]));
            Assert.True(JToken.DeepEquals(JObject.Parse("{'DArea':12.5,'ILevel':3,'SCategory':'Walls','BExternal':true}"), nodes[1]["metadata"]));

            var mesh = nodes[2]["geometry"];
            // Primitive 3 marks triangles and 2 marks lines. The buffer ranges are read back as
            // 8-byte doubles for vertices and 4-byte values for indices, normals and uv, and the
            // vertices come back untransformed.
            Assert.Equal(3, (int)mesh["primitive"]);
            Assert.Equal(material, (int)mesh["material"]);
            Assert.Equal(vertices, bim.Range(mesh["vertices"], 8, BitConverter.ToDouble));
            Assert.Equal(triangle, bim.Range(mesh["indices"], 4, BitConverter.ToUInt32));
            Assert.Equal(normals, bim.Range(mesh["normals"], 4, BitConverter.ToSingle));
            Assert.Equal(uv, bim.Range(mesh["uv"], 4, BitConverter.ToSingle));
            Assert.Equal(2, (int)nodes[3]["geometry"]["primitive"]);

            // The plain mesh names no material, so the exporter supplies one with a mid-grey
            // diffuse.
            int defaultMaterial = (int)nodes[4]["geometry"]["material"];
            Assert.Equal(new[] { 0.5, 0.5, 0.5, 1.0 }, bim.json["materials"][defaultMaterial]["diffuse"].ToObject<double[]>());
            Assert.Equal(imageBytes, bim.Range(bim.json["textures"][0]["imageBytes"], 1, (bytes, i) => bytes[i]));
        }

        [Fact]
        public void ObjExportWritesTransformedMeshesWithRunningIndicesMaterialsAndTexture()
        {
            string texturePath = Path.Combine(dir, "wall.png");
            File.WriteAllBytes(texturePath, new byte[] { 7, 1, 2 });
            var exporter = new OBJDataExporter();
            int texture = exporter.AddTexture(texturePath, new byte[] { 7, 1, 2 }, 1, 1);
            int material = exporter.AddMaterial(new List<float>() { 0.5f, 1, 1, 1 }, textureId: texture);
            int root = exporter.AddNode("site plan", transformation: quarterTurnAboutZ);
            int child = exporter.AddNode("basic wall", root, translation);
            exporter.AddNode("first", child, geometry: Geometry.CreateTriangulatedGeometry(vertices, triangle, normals, null, material));
            exporter.AddNode("second face", child, geometry: Geometry.CreateTriangulatedGeometry(vertices, triangle, normals, uv, material));
            exporter.AddNode("outline", child, geometry: Geometry.CreateLineGeometry(vertices, new List<uint>() { 0, 1 }, material));

            // on a machine whose culture writes decimal commas
            var culture = Thread.CurrentThread.CurrentCulture;
            // A German culture makes default number formatting use commas, yet the expected lines
            // below use dots. The finally block puts the thread's culture back even if the export
            // throws.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                exporter.ExportToFile(Path.Combine(dir, "model.obj"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Exporting to model.obj writes into a folder named after the file, which holds the
            // .obj, the .mtl and a copy of the texture.
            string outDir = Path.Combine(dir, "model");
            string[] obj = File.ReadAllLines(Path.Combine(outDir, "model.obj"));
            string[] mtl = File.ReadAllLines(Path.Combine(outDir, "model_mat.mtl"));
            Assert.Equal("mtllib model_mat.mtl", obj[0]);
            // (1, 0, 0) moved by the parent's (5, 6, 7), turned by the root about Z to (-6, 6, 7), then Z-up to Y-up
            Assert.Equal("v -6.000 7.000 -6.000", obj[Array.IndexOf(obj, "v -6.000 7.000 -5.000") + 1]);
            // Group names join the node names along the path with dots and replace spaces with
            // underscores.
            Assert.Contains("g site_plan.basic_wall.second_face", obj);
            Assert.Contains("usemtl mat" + material, obj);
            // Indices run across the whole file, starting at 1. The first mesh used vertices and
            // normals 1 to 3 and had no uv, so the second face gets vertices and normals 4 to 6
            // and uv 1 to 3; each entry ends with a space.
            Assert.Contains("f 4/1/4 5/2/5 6/3/6 ", obj);
            // The outline's vertices follow as 7 to 9, and each line entry leaves its uv and
            // normal slots empty.
            Assert.Contains("l 7// 8// ", obj);
            Assert.Contains("newmtl mat" + material, mtl);
            // Kd holds the diffuse's first three values; map_Kd names the texture by file name
            // only.
            Assert.Contains("    Kd 0.5 1 1", mtl);
            Assert.Contains("    map_Kd wall.png", mtl);
            Assert.Equal(new byte[] { 7, 1, 2 }, File.ReadAllBytes(Path.Combine(outDir, "wall.png")));
        }

        [Fact]
        public void TextureFromImageFileReachesTheBimFile()
        {
            string imagePath = Path.Combine(dir, "red.png");
            using (var image = new Bitmap(3, 2))
            {
                // One red pixel at a corner lets the round trip check both the image size and the
                // pixel data.
                image.SetPixel(2, 1, Color.Red);
                image.Save(imagePath, ImageFormat.Png);
            }
            var exporter = new BIMDataExporter();
            int material = exporter.AddMaterial(new List<float>() { 1, 1, 1, 1 }, textureId: exporter.AddTexture(imagePath));
            exporter.AddNode("root", geometry: Geometry.CreateTriangulatedGeometry(vertices, triangle, uv: uv, materialID: material));

            exporter.ExportToFile(Path.Combine(dir, "model.bim"));
            var bim = new BimFile(Path.Combine(dir, "model.bim"));
            var texture = bim.json["textures"][0];

            // A root given no transformation is stored as the Z-up to Y-up turn alone.
            Assert.Equal(new double[] { 1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1 }, bim.json["nodes"][0]["transformation"].ToObject<double[]>());
            // The filename drops the directory, and width and height come from the image itself,
            // since AddTexture got only a path.
            Assert.Equal("red.png", (string)texture["filename"]);
            Assert.Equal(3, (int)texture["width"]);
            Assert.Equal(2, (int)texture["height"]);
            byte[] imageBytes = bim.Range(texture["imageBytes"], 1, (bytes, i) => bytes[i]).ToArray();
            // numImageBytes matches the length of the buffer range, and those bytes decode as an
            // image again.
            Assert.Equal((int)texture["numImageBytes"], imageBytes.Length);
            using (var read = new Bitmap(new MemoryStream(imageBytes)))
            {
                Assert.Equal(Color.Red.ToArgb(), read.GetPixel(2, 1).ToArgb());
            }
        }
    }

    // Reads a .bim file back as a reader of the format does: gunzip, "BIM004", nine longs, the JSON, the buffer
    class BimFile
    {
        /// <summary>
        /// The whole unzipped file is kept because header and sizes offsets count from its start.
        /// </summary>
        internal readonly byte[] file;
        internal readonly long[] header;
        internal readonly JObject json;
        internal readonly byte[] buffer;

        internal BimFile(string path)
        {
            using (var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gzip.CopyTo(ms);
                file = ms.ToArray();
            }
            Assert.Equal("BIM004", Encoding.ASCII.GetString(file, 0, 6));
            header = Enumerable.Range(0, 9).Select(i => BitConverter.ToInt64(file, 6 + 8 * i)).ToArray();
            // The JSON begins after the 6-byte magic and nine 8-byte longs, at byte 78.
            int jsonStart = 6 + 8 * 9;
            json = JObject.Parse(Encoding.ASCII.GetString(file, jsonStart, (int)header[0]));
            // Buffer ranges in the JSON count from here, not from the start of the file.
            buffer = file.Skip(jsonStart + (int)header[0]).ToArray();
        }

        // the JSON at a file offset
        internal JToken Section(long start, long size)
        {
            return JToken.Parse(Encoding.ASCII.GetString(file, (int)start, (int)size));
        }

        // the values in a buffer range [start, end] given in the JSON
        internal List<T> Range<T>(JToken range, int size, Func<byte[], int, T> read)
        {
            var values = new List<T>();
            // Steps from the start up to, but not including, the end by the element size; for
            // example, three doubles in the range 0 to 24 give reads at 0, 8 and 16.
            for (long i = (long)range[0]; i < (long)range[1]; i += size)
            {
                values.Add(read(buffer, (int)i));
            }
            return values;
        }
    }
}
