/*
 * Tessellates a 4 by 4 square with a 2 by 2 square hole at z = 1 through LibTess2Wrapper, then
 * walks the resulting triangles. Every vertex must keep z = 1, no centroid may fall in the hole,
 * and the triangle areas must sum to the ring's 16 - 4 = 12.
 */
using WelraDex.utils;
using Xunit;

namespace WelraDex.Tests
{
    // GeoJsonImporter.TriangulateFaces falls back on libtess2 where a flat polygon can't be built.
    public class TessellationTests
    {
        [Fact]
        public void SquareWithSquareHoleGivesTrianglesCoveringOnlyTheRing()
        {
            using var tess = new LibTess2Wrapper();
            // Each contour is flat x, y, z triples, four corners per contour.
            tess.AddContour(new float[] { 0, 0, 1, 4, 0, 1, 4, 4, 1, 0, 4, 1 });
            tess.AddContour(new float[] { 1, 1, 1, 3, 1, 1, 3, 3, 1, 1, 3, 1 });

            Assert.True(tess.Tesselate());
            // Asking for polygons of size 3 gives triangles, so the elements come in index triples
            // into the vertex list.
            int[] elements = tess.GetElements(3);
            float[] vertices = tess.GetVertices();

            double area = 0;
            for (int i = 0; i < elements.Length; i += 3)
            {
                float[] a = Vertex(vertices, elements[i]), b = Vertex(vertices, elements[i + 1]), c = Vertex(vertices, elements[i + 2]);
                Assert.All(new[] { a, b, c }, v => Assert.Equal(1f, v[2]));
                // No triangle has its centre inside the hole.
                float cx = (a[0] + b[0] + c[0]) / 3, cy = (a[1] + b[1] + c[1]) / 3;
                Assert.False(cx > 1 && cx < 3 && cy > 1 && cy < 3);
                // Half the absolute cross product of two edges is the triangle's area, whatever
                // its winding.
                area += Math.Abs((b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1])) / 2;
            }
            // Compared to four decimal places to allow for float error.
            Assert.Equal(16 - 4, area, 4);
        }

        private static float[] Vertex(float[] vertices, int index)
        {
            // Vertex i starts at float 3i in the flat list.
            return new[] { vertices[index * 3], vertices[index * 3 + 1], vertices[index * 3 + 2] };
        }
    }
}
