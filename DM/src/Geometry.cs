using System.Collections.Generic;

/// <summary>
/// C# representation of a 3D double-precision vector
/// </summary>
public class DVec3
{
    public DVec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>
/// C# representation of a 3D float-precision vector
/// </summary>
public class FVec3
{
    public FVec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>
/// C# representation of a 4D float-precision vector
/// </summary>
public class FVec4
{
    public FVec4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float W { get; set; }
}

/// <summary>
/// C# representation of a Node (a named collection of
/// geometry, a position, rotation, scale)
/// </summary>
public class ModelNode
{
    /// <summary>
    /// Position is double precision while rotation and scale are float. Children holds geometry
    /// pieces only, never nested nodes.
    /// </summary>
    public ModelNode(string name, DVec3 position, FVec4 rotation, FVec3 scale, List<GeometryData> children)
    {
        Name = name;
        Position = position;
        Rotation = rotation;
        Scale = scale;
        Children = children;
    }

    public string Name { get; set; }
    public DVec3 Position { get; set; }
    public FVec4 Rotation { get; set; }
    public FVec3 Scale { get; set; }
    public List<GeometryData> Children { get; set; }
}

/// <summary>
/// C# representation geometry data
/// </summary>
public class GeometryData
{
    /// <summary>
    /// The vertex lists and the index list arrive as separate lists. Their lengths are not checked
    /// against each other here.
    /// </summary>
    public GeometryData(string name,
                        List<FVec3> positions,
                        List<FVec3> normals,
                        List<FVec3> uvs0,
                        List<int> triangleIndices,
                        string materialName)
    {
        Name = name;
        Positions = positions;
        Normals = normals;
        UVs0 = uvs0;
        TriangleIndices = triangleIndices;
        MaterialName = materialName;
    }

    public string Name { get; set; }
    public List<FVec3> Positions { get; set; }
    public List<FVec3> Normals { get; set; }
    public List<FVec3> UVs0 { get; set; }
    public List<int> TriangleIndices { get; set; }
    public string MaterialName { get; set; }
}

/// <summary>
/// C# representation local material data
/// </summary>
public class MaterialData
{
    /// <summary>
    /// A material may have no albedo texture, in which case AlbedoTexture stays null.
    /// </summary>
    public MaterialData(string name, TextureData? albedoTexture)
    {
        Name = name;
        AlbedoTexture = albedoTexture;
    }

    public string Name { get; set; }
    public TextureData? AlbedoTexture { get; set; }
}

/// <summary>
/// C# representation of texture data
/// </summary>
public class TextureData
{
    /// <summary>
    /// The one string holds either a URL or base64 data, and the constructor does not tell which.
    /// MimeType is stored beside it.
    /// </summary>
    public TextureData(string urlOrBase64, string mimeType)
    {
        URLOrBase64 = urlOrBase64;
        MimeType = mimeType;
    }

    public string URLOrBase64 { get; set; }
    public string MimeType { get; set; }
}
