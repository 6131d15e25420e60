/*
 * Checks that the public calls throw RepoInvalidDataException on input they can't use. Each test
 * starts from a fresh exporter, so only ids it adds itself exist.
 */
using System.Collections.Generic;
using System.IO;
using RepoFileExporter.dataStructures;
using Xunit;

namespace RepoFileExporter.Tests
{
    public class ValidationTests
    {
        private static readonly List<double> vertices = new List<double>() { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        private static readonly List<uint> triangle = new List<uint>() { 0, 1, 2 };

        [Fact]
        public void AddNodeRejectsSecondRootUnknownParentBadTransformationAndUnknownMaterial()
        {
            var exporter = new BIMDataExporter();
            int root = exporter.AddNode("root");

            // With a root already present, a second parentless node is refused. root + 1 names no
            // node, three values are not a 4x4 transformation, and material 0 doesn't exist
            // because no material was added.
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddNode("second root"));
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddNode("orphan", root + 1));
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddNode("child", root, new List<double>() { 1, 0, 0 }));
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddNode("child", root, geometry: Geometry.CreateTriangulatedGeometry(vertices, triangle, materialID: 0)));
        }

        [Fact]
        public void AddMaterialRejectsDiffuseNotOfFourAndUnknownTexture()
        {
            var exporter = new BIMDataExporter();

            // Diffuse needs four values, and texture 0 doesn't exist on an exporter with no
            // textures.
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddMaterial(new List<float>() { 1, 1, 1 }));
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddMaterial(new List<float>() { 1, 1, 1, 1 }, textureId: 0));
        }

        [Fact]
        public void AddTextureRejectsEmptyDataAndSizeBelowOne()
        {
            var exporter = new BIMDataExporter();

            // Empty image data, a width of zero and a height of zero are each refused.
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddTexture("empty.png", new byte[0], 1, 1));
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddTexture("narrow.png", new byte[] { 1 }, 0, 1));
            Assert.Throws<RepoInvalidDataException>(() => exporter.AddTexture("flat.png", new byte[] { 1 }, 1, 0));
        }

        [Fact]
        public void GeometryFactoriesRejectBadLengths()
        {
            // Two coordinates don't make a vertex, two indices don't make a triangle, and three
            // indices don't make whole line pairs. Normals and uv must match the three vertices,
            // which here means nine and six values, not three and two.
            Assert.Throws<RepoInvalidDataException>(() => Geometry.CreateTriangulatedGeometry(new List<double>() { 0, 0 }, triangle));
            Assert.Throws<RepoInvalidDataException>(() => Geometry.CreateTriangulatedGeometry(vertices, new List<uint>() { 0, 1 }));
            Assert.Throws<RepoInvalidDataException>(() => Geometry.CreateLineGeometry(vertices, new List<uint>() { 0, 1, 2 }));
            Assert.Throws<RepoInvalidDataException>(() => Geometry.CreateTriangulatedGeometry(vertices, triangle, new List<float>() { 0, 0, 1 }));
            Assert.Throws<RepoInvalidDataException>(() => Geometry.CreateTriangulatedGeometry(vertices, triangle, uv: new List<float>() { 0, 0 }));
        }

        [Fact]
        public void BimExportRejectsNoNodesAndNoGeometry()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // An exporter with no nodes, and one whose only node has no geometry, both refuse to
            // export. File.Delete ignores paths that don't exist, so the cleanup works whether or
            // not a file was written.
            Assert.Throws<RepoInvalidDataException>(() => new BIMDataExporter().ExportToFile(path + "empty.bim"));

            var exporter = new BIMDataExporter();
            exporter.AddNode("root");
            Assert.Throws<RepoInvalidDataException>(() => exporter.ExportToFile(path + "nogeometry.bim"));
            File.Delete(path + "empty.bim");
            File.Delete(path + "nogeometry.bim");
        }
    }
}
