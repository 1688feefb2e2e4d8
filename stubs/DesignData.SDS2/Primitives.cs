// Stand-in for the CAD program's .NET API (DesignData.SDS2.Primitives): points, vectors,
// coordinate systems and 2D bounds.
namespace DesignData.SDS2.Primitives;

public class Point3D
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

public class Vector3D
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>A coordinate system: three axes and an origin.</summary>
public class Matrix
{
    public Vector3D XAxis { get; set; } = new() { X = 1 };
    public Vector3D YAxis { get; set; } = new() { Y = 1 };
    public Vector3D ZAxis { get; set; } = new() { Z = 1 };
    public Point3D Origin { get; set; } = new();
}

public class BoundingBox2D
{
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
}
