/*
 * Two plain data holders with no methods: one carries conversion settings with their defaults, the
 * other holds counts and mesh arrays for a result.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace StlToStep
{
    internal class ConvertOptions
    {
        public double Scale = 1.0;
        public bool MergePlanar = true;
        public double AngleTolDeg = 0.5;
        /// <summary>
        /// DistTol has no initializer, so it starts at 0.0; AllowSurfaces and RequireNoTriangles
        /// likewise start false.
        /// </summary>
        public double DistTol;
        public double FitTolerance = 0.02;
        public double MaxSurfaceTolerance = 0.005;
        public bool ReconstructCylinders = true;
        public bool AllowSurfaces;
        public bool RequireNoTriangles;
    }

    internal class ConvertResult
    {
        public int InputTriangles;
        public int Faces;
        public int Edges;
        public int Vertices;
        public int OpenEdges;
        public bool Solid;
        public int Cylinders;

        /// <summary>
        /// The list and the arrays below start as null until something assigns them.
        /// </summary>
        public List<Vec3> MeshVertices;
        public int[] MeshTriangles;
        public int[] MeshRegions;
        public byte[] TriangleKinds;
        public int TriangularFaces;
    }
}
