/*
 * Compares Revit points using an absolute tolerance of 1e-5 on each coordinate, for use in
 * hash-based collections.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace WelraDex
{
    public class XYZPrecisionComparer : IEqualityComparer<XYZ>
    {
        double _precision = 1e-5;
        int _float_precision = 5;

        public bool Equals(XYZ a, XYZ b)
        {
            if (a == null || b == null) return false;

            return IsEqual(a.X,b.X) && IsEqual(a.Y, b.Y) && IsEqual(a.Z, b.Z);
        }

        public int GetHashCode(XYZ obj)
        {
            // Only X and Y, rounded to five places, feed the hash; points that differ only in Z
            // share a hash and are told apart by Equals.
            return Math.Round(obj.X, _float_precision).GetHashCode()
                ^ Math.Round(obj.Y, _float_precision).GetHashCode();
        }

        private bool IsEqual(double d1, double d2)
        {
            return Math.Abs(d1 - d2) < _precision;
        }
    }
}
