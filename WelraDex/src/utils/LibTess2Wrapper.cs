/*
 * Drives one native tessellator handle. The order is: construct it, call AddContour for each
 * contour, call Tesselate, and read the results through the getters only after it returns true.
 * Dispose then frees the handle. The getters copy the results into managed arrays, so those arrays
 * stay usable after the handle is deleted.
 */
using System.Runtime.InteropServices;

namespace WelraDex.utils
{
    /// <summary>
    /// Binding to the C library libtess2: contours go in as x, y, z floats, and Tesselate fills
    /// them with the odd winding rule into triangles, so that inner contours become holes.
    /// </summary>
    public class LibTess2Wrapper : IDisposable
    {
        private const string LIBRARY = "libtess2";
        private const int TESS_WINDING_ODD = 0;
        private const int TESS_POLYGONS = 0;
        private const int POLY_SIZE = 3;
        private const int VERTEX_SIZE = 3;

        private IntPtr _tess;

        [DllImport(LIBRARY)] private static extern IntPtr tessNewTess(IntPtr alloc);
        [DllImport(LIBRARY)] private static extern void tessDeleteTess(IntPtr tess);
        [DllImport(LIBRARY)] private static extern void tessAddContour(IntPtr tess, int size, float[] pointer, int stride, int count);
        [DllImport(LIBRARY)] private static extern int tessTesselate(IntPtr tess, int windingRule, int elementType, int polySize, int vertexSize, IntPtr normal);
        [DllImport(LIBRARY)] private static extern int tessGetVertexCount(IntPtr tess);
        [DllImport(LIBRARY)] private static extern IntPtr tessGetVertices(IntPtr tess);
        [DllImport(LIBRARY)] private static extern int tessGetElementCount(IntPtr tess);
        [DllImport(LIBRARY)] private static extern IntPtr tessGetElements(IntPtr tess);

        public LibTess2Wrapper()
        {
            // A zero allocator pointer makes libtess2 use its default allocator.
            _tess = tessNewTess(IntPtr.Zero);
        }

        public void AddContour(float[] xyz)
        {
            // The stride is in bytes, 3 * 4 = 12, and the count is rounded down. For example, a
            // 10-float array adds 3 vertices and its last float is ignored.
            tessAddContour(_tess, VERTEX_SIZE, xyz, VERTEX_SIZE * sizeof(float), xyz.Length / VERTEX_SIZE);
        }

        public bool Tesselate()
        {
            // A poly size of 3 asks for triangles. A zero normal pointer lets libtess2 work out
            // the plane's normal itself. The native call returns 0 when tessellation fails.
            return tessTesselate(_tess, TESS_WINDING_ODD, TESS_POLYGONS, POLY_SIZE, VERTEX_SIZE, IntPtr.Zero) != 0;
        }

        /// <summary>
        /// The vertex indices of each element, polySize of them an element.
        /// </summary>
        public int[] GetElements(int polySize)
        {
            var elements = new int[tessGetElementCount(_tess) * polySize];
            // Each native element is as wide as the poly size given to tessTesselate, which is
            // POLY_SIZE, 3. For example, 4 triangles with polySize 3 copy 12 indices.
            Marshal.Copy(tessGetElements(_tess), elements, 0, elements.Length);
            return elements;
        }

        public float[] GetVertices()
        {
            var vertices = new float[tessGetVertexCount(_tess) * VERTEX_SIZE];
            // Each output vertex holds VERTEX_SIZE floats, so 5 vertices copy 15 floats out of the
            // buffer the handle owns.
            Marshal.Copy(tessGetVertices(_tess), vertices, 0, vertices.Length);
            return vertices;
        }

        public void Dispose()
        {
            // Clearing the handle after deleting it makes a second Dispose do nothing.
            if (_tess != IntPtr.Zero)
            {
                tessDeleteTess(_tess);
                _tess = IntPtr.Zero;
            }
        }
    }
}
