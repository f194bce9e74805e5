// Stand-in for the VectorDraw host's generic collections and geometry (VectorDraw.Generics, VectorDraw.Geometry).
// Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 1.
using System;
using System.Collections.Generic;

namespace VectorDraw.Generics
{
    public class vdArray<T> : List<T>
    {
        public void AddItem(T item)
        {
            Add(item);
        }
    }

    public class DoubleArray : List<double>
    {
        public DoubleArray()
        {
        }
        public DoubleArray(IEnumerable<double> values) : base(values)
        {
        }
    }

    public class Int32Array : List<int>
    {
        public void AddItem(int item)
        {
            Add(item);
        }
    }

    public class StringArray : List<string>
    {
        public void AddItem(string item)
        {
            Add(item);
        }
        public string[] ToStringArray()
        {
            return ToArray();
        }
    }

    public class ByteArray : List<byte>
    {
        public ByteArray()
        {
        }
        public ByteArray(byte[] bytes) : base(bytes)
        {
        }
        public void AddItem(byte item)
        {
            Add(item);
        }
        public byte[] ToByteArray()
        {
            return ToArray();
        }
    }
}

namespace VectorDraw.Geometry
{
    public class gPoint
    {
        public double x;
        public double y;
        public double z;

        public gPoint()
        {
        }
        public gPoint(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Vector : gPoint
    {
        public Vector(double x, double y, double z) : base(x, y, z)
        {
        }
    }

    public class gPoints : List<gPoint>
    {
        public void Add(double x, double y, double z)
        {
            Add(new gPoint(x, y, z));
        }
    }

    /// <summary>4 x 4, row-major, applied to column points; the identity when new.</summary>
    public class Matrix
    {
        public double[,] M = new double[4, 4] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

        public gPoint Transform(gPoint p)
        {
            return new gPoint(
                M[0, 0] * p.x + M[0, 1] * p.y + M[0, 2] * p.z + M[0, 3],
                M[1, 0] * p.x + M[1, 1] * p.y + M[1, 2] * p.z + M[1, 3],
                M[2, 0] * p.x + M[2, 1] * p.y + M[2, 2] * p.z + M[2, 3]);
        }

        /// <summary>Makes this the world-to-entity rotation of DXF's arbitrary-axis rule for the normal.</summary>
        public void ApplyWCS2ECS(Vector normal)
        {
            double[] n = Unit(normal.x, normal.y, normal.z);
            double[] ax = (Math.Abs(n[0]) < 1.0 / 64.0 && Math.Abs(n[1]) < 1.0 / 64.0)
                ? Unit(n[2], 0, -n[0])          // Wy x N
                : Unit(-n[1], n[0], 0);         // Wz x N
            double[] ay = Unit(n[1] * ax[2] - n[2] * ax[1], n[2] * ax[0] - n[0] * ax[2], n[0] * ax[1] - n[1] * ax[0]);
            double[][] rows = new double[][] { ax, ay, n };
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    M[r, c] = rows[r][c];
                M[r, 3] = 0;
            }
        }

        static double[] Unit(double x, double y, double z)
        {
            double l = Math.Sqrt(x * x + y * y + z * z);
            return new double[] { x / l, y / l, z / l };
        }
    }
}
