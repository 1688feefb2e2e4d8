using System;
using FloatMathUtils;
using sds2_mcp;

namespace GeometryUtils;

/// <summary>
/// Stateless geometry predicates for 3-D spatial queries.
/// Suitable for spatial search, containment, and overlap-detection features.
/// </summary>
public readonly struct Plane3D
{
    /// <summary>Unit normal X-component.</summary>
    public readonly double NX;
    /// <summary>Unit normal Y-component.</summary>
    public readonly double NY;
    /// <summary>Unit normal Z-component.</summary>
    public readonly double NZ;
    /// <summary>
    /// Plane constant D such that signed distance = NX·px + NY·py + NZ·pz + D.
    /// </summary>
    public readonly double D;

    /// <summary>
    /// Callers of this constructor must pass a unit normal, because SignedDistance assumes unit
    /// length.
    /// </summary>
    private Plane3D(double nx, double ny, double nz, double d)
    {
        NX = nx; NY = ny; NZ = nz; D = d;
    }

    /// <summary>
    /// Creates a plane from a normal vector and a point that lies on the plane.
    /// </summary>
    public static Plane3D FromNormalAndPoint(double nx, double ny, double nz,
                                              double px, double py, double pz)
    {
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A zero-length normal cannot be normalized, so it is rejected here instead of producing
        // NaN components.
        if (FloatMath.Feq(len, 0.0, Geometry.ZeroLengthEpsilon)) throw new ArgumentException("Plane normal vector must not be zero or near-zero.");
        // Normalizing makes SignedDistance a true distance in model units. For example, normal (0,
        // 0, 2) becomes (0, 0, 1).
        nx /= len; ny /= len; nz /= len;
        // D is chosen so that the given point has a signed distance of 0.
        double d = -(nx * px + ny * py + nz * pz);
        return new Plane3D(nx, ny, nz, d);
    }

    /// <summary>
    /// Creates a plane from a normal direction and an origin point (convenience overload).
    /// </summary>
    public static Plane3D FromNormalAndPoint(Vector3DData normal, Point3DData origin)
        => FromNormalAndPoint(normal.X, normal.Y, normal.Z, origin.X, origin.Y, origin.Z);

    /// <summary>Creates a horizontal plane at the given world Z elevation, normal pointing +Z.</summary>
    public static Plane3D Horizontal(double elevationZ)
        => new Plane3D(0.0, 0.0, 1.0, -elevationZ);

    /// <summary>Returns the signed distance from the point to the plane (positive = above).</summary>
    public double SignedDistance(double px, double py, double pz)
        => NX * px + NY * py + NZ * pz + D;
}

/// <summary>
/// Provides geometry utility functions for 3D coordinate analysis and spatial calculations.
/// All functions are stateless.
/// </summary>
internal static class Geometry
{
    /// <summary>
    /// This is an absolute distance in model units and is applied unchanged to every axis.
    /// </summary>
    public const double DefaultTolerance = 0.0001;
    internal const double ZeroLengthEpsilon = 1e-12;

    /// <summary>Returns true if the point lies within (or on the boundary of) the AABB.</summary>
    public static bool PointInBox(Point3DData point,
                                   double minX, double minY, double minZ,
                                   double maxX, double maxY, double maxZ,
                                   double tolerance = DefaultTolerance)
    {
        if (point == null) return false;
        // Swapping reversed bounds lets callers pass the corners in either order. For example,
        // minX 10 and maxX 2 are treated as [2, 10].
        NormalizeRange(ref minX, ref maxX);
        NormalizeRange(ref minY, ref maxY);
        NormalizeRange(ref minZ, ref maxZ);
        return FloatMath.Fge(point.X, minX, tolerance) && FloatMath.Fle(point.X, maxX, tolerance) &&
               FloatMath.Fge(point.Y, minY, tolerance) && FloatMath.Fle(point.Y, maxY, tolerance) &&
               FloatMath.Fge(point.Z, minZ, tolerance) && FloatMath.Fle(point.Z, maxZ, tolerance);
    }

    /// <summary>
    /// Returns true if the segment [A, B] intersects the AABB (includes tangent touches and
    /// fully-interior segments). Uses the slab method to find the exact parameter interval.
    /// </summary>
    public static bool SegmentIntersectsBox(Point3DData a, Point3DData b,
                                             double minX, double minY, double minZ,
                                             double maxX, double maxY, double maxZ,
                                             double tolerance = DefaultTolerance)
    {
        if (a == null || b == null) return false;
        NormalizeRange(ref minX, ref maxX);
        NormalizeRange(ref minY, ref maxY);
        NormalizeRange(ref minZ, ref maxZ);

        // Expand box by tolerance
        minX -= tolerance; maxX += tolerance;
        minY -= tolerance; maxY += tolerance;
        minZ -= tolerance; maxZ += tolerance;

        // Parameter t runs from 0 at A to 1 at B, so starting with [0, 1] limits the test to the
        // finite segment rather than the infinite line through A and B.
        double tMin = 0.0, tMax = 1.0;
        if (!SlabClip(a.X, b.X - a.X, minX, maxX, ref tMin, ref tMax)) return false;
        if (!SlabClip(a.Y, b.Y - a.Y, minY, maxY, ref tMin, ref tMax)) return false;
        if (!SlabClip(a.Z, b.Z - a.Z, minZ, maxZ, ref tMin, ref tMax)) return false;
        // An empty interval (tMin > tMax) means the segment leaves one slab before it enters
        // another.
        return tMin <= tMax;
    }

    /// <summary>Returns true if both endpoints of the segment lie within the AABB.</summary>
    public static bool SegmentInBox(Point3DData a, Point3DData b,
                                     double minX, double minY, double minZ,
                                     double maxX, double maxY, double maxZ,
                                     double tolerance = DefaultTolerance)
        => PointInBox(a, minX, minY, minZ, maxX, maxY, maxZ, tolerance)
        && PointInBox(b, minX, minY, minZ, maxX, maxY, maxZ, tolerance);

    /// <summary>Returns true if the segment spans any portion of the Z range [minZ, maxZ].</summary>
    public static bool SegmentOverlapsElevation(Point3DData a, Point3DData b,
                                                 double minZ, double maxZ,
                                                 double tolerance = DefaultTolerance)
    {
        if (a == null || b == null) return false;
        NormalizeRange(ref minZ, ref maxZ);
        // The Z ranges overlap when the segment's lowest end is not above maxZ and its highest end
        // is not below minZ. For example, Z 3..8 overlaps [5, 20], but 3..4 does not.
        double segMinZ = Math.Min(a.Z, b.Z);
        double segMaxZ = Math.Max(a.Z, b.Z);
        return FloatMath.Fle(segMinZ, maxZ, tolerance) && FloatMath.Fge(segMaxZ, minZ, tolerance);
    }

    /// <summary>Returns true if both endpoints of the segment are within the Z range [minZ, maxZ].</summary>
    public static bool SegmentInElevation(Point3DData a, Point3DData b,
                                           double minZ, double maxZ,
                                           double tolerance = DefaultTolerance)
    {
        if (a == null || b == null) return false;
        NormalizeRange(ref minZ, ref maxZ);
        return FloatMath.Fge(a.Z, minZ, tolerance) && FloatMath.Fle(a.Z, maxZ, tolerance) &&
               FloatMath.Fge(b.Z, minZ, tolerance) && FloatMath.Fle(b.Z, maxZ, tolerance);
    }

    /// <summary>Returns true if the point lies on the plane within tolerance.</summary>
    public static bool PointOnPlane(Point3DData point, Plane3D plane, double tolerance = DefaultTolerance)
    {
        if (point == null) return false;
        return FloatMath.Feq(plane.SignedDistance(point.X, point.Y, point.Z), 0.0, tolerance);
    }

    /// <summary>Returns true if both endpoints of the segment lie on the plane.</summary>
    public static bool SegmentOnPlane(Point3DData a, Point3DData b, Plane3D plane,
                                       double tolerance = DefaultTolerance)
        => PointOnPlane(a, plane, tolerance) && PointOnPlane(b, plane, tolerance);

    /// <summary>Returns true if the segment crosses the plane (endpoints strictly on opposite sides).</summary>
    public static bool SegmentCrossesPlane(Point3DData a, Point3DData b, Plane3D plane,
                                            double tolerance = DefaultTolerance)
    {
        if (a == null || b == null) return false;
        double dA = plane.SignedDistance(a.X, a.Y, a.Z);
        double dB = plane.SignedDistance(b.X, b.Y, b.Z);
        // Each endpoint must be more than the tolerance from the plane on opposite sides. A
        // segment that only touches the plane at an endpoint therefore does not count as crossing.
        return (FloatMath.Fgt(dA, 0.0, tolerance) && FloatMath.Flt(dB, 0.0, tolerance))
            || (FloatMath.Flt(dA, 0.0, tolerance) && FloatMath.Fgt(dB, 0.0, tolerance));
    }

    /// <summary>
    /// Returns true if the point lies on the infinite 3-D line defined by an origin point
    /// and a direction vector, within the distance tolerance.
    /// </summary>
    public static bool PointOnLine(Point3DData point,
                                   Point3DData lineOrigin,
                                   Vector3DData lineDirection,
                                   double tolerance = DefaultTolerance)
    {
        if (point == null) return false;
        double len = Math.Sqrt(lineDirection.X * lineDirection.X + lineDirection.Y * lineDirection.Y + lineDirection.Z * lineDirection.Z);
        // A zero direction defines no line, so such a point is reported as not on it rather than
        // dividing by zero.
        if (FloatMath.Feq(len, 0.0, Geometry.ZeroLengthEpsilon)) return false;
        // Normalize direction
        double dx = lineDirection.X / len, dy = lineDirection.Y / len, dz = lineDirection.Z / len;
        // Vector from line origin to the point
        double vx = point.X - lineOrigin.X, vy = point.Y - lineOrigin.Y, vz = point.Z - lineOrigin.Z;
        // Projection onto the direction (parameter t)
        double t = vx * dx + vy * dy + vz * dz;
        // Perpendicular distance vector
        double px = vx - t * dx, py = vy - t * dy, pz = vz - t * dz;
        // This distance is never negative, so the test below only accepts values within tolerance
        // of zero.
        double perpDist = Math.Sqrt(px * px + py * py + pz * pz);
        return FloatMath.Fle(perpDist, 0.0, tolerance);
    }

    /// <summary>
    /// Returns true if the point lies on the circular arc defined by center, normal (arc plane),
    /// and radius, within the distance tolerance.
    /// For full circles the entire circle is checked; partial arcs are not supported (no angle info).
    /// </summary>
    public static bool PointOnArc(Point3DData point,
                                  Point3DData arcCenter,
                                  Vector3DData arcNormal,
                                  double radius,
                                  double tolerance = DefaultTolerance)
    {
        if (point == null) return false;
        // A zero or negative radius describes no circle, so the result is false.
        if (radius <= 0.0) return false;
        // Normalize plane normal
        double nLen = Math.Sqrt(arcNormal.X * arcNormal.X + arcNormal.Y * arcNormal.Y + arcNormal.Z * arcNormal.Z);
        // A zero normal defines no arc plane, so the result is false.
        if (FloatMath.Feq(nLen, 0.0, Geometry.ZeroLengthEpsilon)) return false;
        double nx = arcNormal.X / nLen, ny = arcNormal.Y / nLen, nz = arcNormal.Z / nLen;
        // Vector from center to point
        double vx = point.X - arcCenter.X, vy = point.Y - arcCenter.Y, vz = point.Z - arcCenter.Z;
        // Project onto normal to check the point is in the arc plane
        double normalComp = vx * nx + vy * ny + vz * nz;
        // The point must lie within the tolerance of the arc plane before its in-plane distance is
        // compared with the radius.
        if (FloatMath.Fne(normalComp, 0.0, tolerance)) return false; // point not in arc plane
        // Compute in-plane projection
        double px = vx - normalComp * nx, py = vy - normalComp * ny, pz = vz - normalComp * nz;
        double planeDist = Math.Sqrt(px * px + py * py + pz * pz);
        // Every point at the radius matches, whatever its angle. For example, center (0, 0, 0),
        // normal +Z, radius 5 accepts both (5, 0, 0) and (0, −5, 0).
        return FloatMath.Feq(planeDist, radius, tolerance);
    }

    // ---- Private helpers ----

    private static void NormalizeRange(ref double a, ref double b)
    {
        if (a > b) { double t = b; b = a; a = t; }
    }

    /// Slab clipping: updates tMin/tMax given slab bounds.
    /// Returns false if the segment misses the slab entirely.
    private static bool SlabClip(double origin, double dir,
                                  double slabMin, double slabMax,
                                  ref double tMin, ref double tMax)
    {
        // A component below ZeroLengthEpsilon is treated as parallel, which avoids dividing by
        // zero or a tiny number; a zero-length segment becomes a point-in-box test across all
        // three slabs.
        if (FloatMath.Feq(dir, 0.0, ZeroLengthEpsilon))
        {
            // Parallel to slab — segment must lie within the slab
            return origin >= slabMin && origin <= slabMax;
        }
        double t1 = (slabMin - origin) / dir;
        double t2 = (slabMax - origin) / dir;
        // A negative direction makes t1 larger than t2, so the two are swapped to keep t1 as the
        // entry and t2 as the exit of the slab.
        if (t1 > t2) { double tmp = t2; t2 = t1; t1 = tmp; }
        // Each axis can only narrow the interval. For example, X giving [0.2, 0.9] and Y giving
        // [0.5, 1.4] leave [0.5, 0.9].
        tMin = Math.Max(tMin, t1);
        tMax = Math.Min(tMax, t2);
        return tMin <= tMax;
    }
}
