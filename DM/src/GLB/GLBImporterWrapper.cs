using SharpGLTF.Schema2;

namespace DM.GLB
{
    /// <summary>
    /// Reads a GLB file: the first node of its scene with that node's mesh, and its materials with
    /// their base colour textures. Extras are handed on as JSON strings, null where there are none.
    /// </summary>
    public class GLBImporterWrapper : IDisposable
    {
        private ModelRoot _model;

        public GLBImporterWrapper(string path)
        {
            _model = ModelRoot.Load(path);
        }

        public NodeData GetParentNode()
        {
            Node node = _model.DefaultScene.VisualChildren.First();
            MeshData mesh = node.Mesh == null ? null : new MeshData(node.Mesh.Primitives.Select(ReadPrimitive).ToList());
            return new NodeData(node.Extras?.ToJsonString(), mesh);
        }

        /// <summary>
        /// In the GLB's order, so that a primitive's MaterialIndex finds its material. The texture
        /// image is held as base64 beside its MIME type.
        /// </summary>
        public IList<MaterialData> GetMaterials()
        {
            return _model.LogicalMaterials.Select(material =>
            {
                Image image = material.FindChannel("BaseColor")?.Texture?.PrimaryImage;
                TextureData texture = image == null
                    ? null
                    : new TextureData(Convert.ToBase64String(image.Content.Content.Span), image.Content.MimeType);
                return new MaterialData(material.Name, texture);
            }).ToList();
        }

        public void Dispose()
        {
            _model = null;
        }

        private static PrimitiveData ReadPrimitive(MeshPrimitive primitive)
        {
            var uvs = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
            return new PrimitiveData(
                primitive.Extras?.ToJsonString(),
                primitive.Material?.LogicalIndex ?? -1,
                primitive.GetIndices().Select(index => (int)index).ToList(),
                primitive.GetVertexAccessor("POSITION").AsVector3Array().Select(p => new[] { p.X, p.Y, p.Z }).ToList(),
                uvs == null ? new List<float[]>() : uvs.Select(uv => new[] { uv.X, uv.Y }).ToList());
        }
    }

    public class NodeData
    {
        public NodeData(string extras, MeshData mesh)
        {
            Extras = extras;
            Mesh = mesh;
        }

        public string Extras { get; set; }
        public MeshData Mesh { get; set; }
    }

    public class MeshData
    {
        public MeshData(List<PrimitiveData> geometries)
        {
            Geometries = geometries;
        }

        public List<PrimitiveData> Geometries { get; set; }
    }

    /// <summary>
    /// One mesh primitive: Vertices holds x, y, z and UVs holds u, v per vertex index.
    /// </summary>
    public class PrimitiveData
    {
        public PrimitiveData(string extras, int materialIndex, List<int> indices, List<float[]> vertices, List<float[]> uvs)
        {
            Extras = extras;
            MaterialIndex = materialIndex;
            Indices = indices;
            Vertices = vertices;
            UVs = uvs;
        }

        public string Extras { get; set; }
        public int MaterialIndex { get; set; }
        public List<int> Indices { get; set; }
        public List<float[]> Vertices { get; set; }
        public List<float[]> UVs { get; set; }
    }
}
