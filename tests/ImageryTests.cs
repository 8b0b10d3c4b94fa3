/*
 * Writes a small GLB with SharpGLTF and reads it back through GLBImporterWrapper, checking that
 * node extras, primitive extras, material index, indices, positions, UVs and the embedded PNG come
 * out as written. The GLB holds one unlit material, one quad mesh made of two triangles, and JSON
 * extras on both the node and the primitive. WriteGlb must finish before the wrapper opens the
 * temp file, and the file is deleted once the wrapper is disposed. A second test groups near-equal
 * XYZ points with XYZPrecisionComparer.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using DM.GLB;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using Xunit;

namespace WelraDex.Tests
{
    // The imagery GLB as ImageryImporter reads it, and the grouping of the cells' corners.
    public class ImageryTests
    {
        // A 1 x 1 PNG.
        private const string PNG = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

        [Fact]
        public void GlbWrapperGivesBackNodeMeshAndTexturedMaterial()
        {
            // A fresh GUID in the name keeps repeated or parallel runs from reading each other's
            // file.
            string path = Path.Combine(Path.GetTempPath(), $"imagery-{Guid.NewGuid():N}.glb");
            WriteGlb(path);

            using (var glb = new GLBImporterWrapper(path))
            {
                NodeData node = glb.GetParentNode();
                // Single() fails the test unless exactly one geometry comes back, matching the one
                // primitive WriteGlb creates.
                var cell = node.Mesh.Geometries.Single();
                var material = glb.GetMaterials().Single();

                Assert.Equal(2.5, (double)JsonNode.Parse(node.Extras)["metadata"]["material_size"]);
                Assert.Equal("b", (string)JsonNode.Parse(cell.Extras)["cell"]["a"]);
                Assert.Equal(0, cell.MaterialIndex);
                // Two triangles that share the diagonal 0-2 cover the quad 0,1,2,3.
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, cell.Indices);
                // Vertex 2 is the third POSITION triple written, (10, 20, 0), and its UV is the
                // third TEXCOORD_0 pair, (1, 1).
                Assert.Equal(new[] { 10f, 20f, 0f }, cell.Vertices[2]);
                Assert.Equal(new[] { 1f, 1f }, cell.UVs[2]);
                Assert.Equal("image/png", material.AlbedoTexture.MimeType);
                // The texture comes back as the same base64 text that was written, so the image
                // bytes survive the round trip.
                Assert.Equal(PNG, material.AlbedoTexture.URLOrBase64);
            }
            File.Delete(path);
        }

        [Fact]
        public void PrecisionComparerGroupsPointsWithin1e5()
        {
            // The second point is 4e-6 off the first in X and Y, the third 2e-5 off in X, and the
            // fourth 0.1 off in Z; only the first pair is expected to match.
            var points = new[] { new XYZ(1, 2, 3), new XYZ(1 + 4e-6, 2 - 4e-6, 3), new XYZ(1 + 2e-5, 2, 3), new XYZ(1, 2, 3.1) };

            // GroupBy keeps first-seen order, so the counts follow the order of the points.
            var groups = points.GroupBy(p => p, new XYZPrecisionComparer()).Select(g => g.Count()).ToList();

            Assert.Equal(new[] { 2, 1, 1 }, groups);
        }

        private static void WriteGlb(string path)
        {
            var model = ModelRoot.CreateModel();
            var image = model.CreateImage("tile");
            // The image's content is the PNG bytes themselves, so the image is stored inside the
            // GLB.
            image.Content = new MemoryImage(Convert.FromBase64String(PNG));
            var material = model.CreateMaterial("tile");
            material.InitializeUnlit();
            // A texture set on BaseColor channel 0 is what the wrapper hands back as the albedo
            // texture.
            material.FindChannel("BaseColor").Value.SetTexture(0, image);

            var primitive = model.CreateMesh("cells").CreatePrimitive();
            primitive.Material = material;
            primitive.SetVertexAccessor("POSITION", Accessor(model, new float[] { 0, 0, 0, 10, 0, 0, 10, 20, 0, 0, 20, 0 }, 3));
            primitive.SetVertexAccessor("TEXCOORD_0", Accessor(model, new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, 2));
            var indices = model.CreateAccessor();
            // Six 32-bit indices go into an element-array buffer view and are read as UNSIGNED_INT
            // from offset 0.
            indices.SetIndexData(model.UseBufferView(new uint[] { 0, 1, 2, 0, 2, 3 }.SelectMany(BitConverter.GetBytes).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, 6, IndexEncodingType.UNSIGNED_INT);
            primitive.SetIndexAccessor(indices);
            primitive.Extras = JsonNode.Parse("{\"cell\":{\"a\":\"b\"}}");

            var node = model.UseScene(0).CreateNode("imagery");
            // The node gets the mesh that owns the primitive, so the primitive and its extras are
            // reachable from the node.
            node.Mesh = primitive.LogicalParent;
            node.Extras = JsonNode.Parse("{\"metadata\":{\"material_size\":2.5}}");
            model.SaveGLB(path);
        }

        /// <summary>
        /// Wraps flat floats in a vertex accessor whose count is values.Length / size: 12 position
        /// floats / 3 gives 4 vertices, and 8 UV floats / 2 gives 4. Any size other than 3 is read
        /// as Float2.
        /// </summary>
        private static Accessor Accessor(ModelRoot model, float[] values, int size)
        {
            var accessor = model.CreateAccessor();
            var view = model.UseBufferView(values.SelectMany(BitConverter.GetBytes).ToArray(), 0, null, 0, BufferMode.ARRAY_BUFFER);
            accessor.SetVertexData(view, 0, values.Length / size, size == 3 ? AttributeFormat.Float3 : AttributeFormat.Float2);
            return accessor;
        }
    }
}
