// Stand-in for the CAD program's .NET API (DesignData.SDS2.Model): the parts of a member
// (materials, bolts, welds, holes and hole groups). Plain classes a test fills; the static Get
// lookups read the job that is open and give null for what it does not hold.
using DesignData.SDS2.Database;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Setup;

namespace DesignData.SDS2.Model;

public class SurfaceFinish
{
    public string Abbreviation { get; set; } = string.Empty;
    public bool AddToBOM { get; set; }
}

public class Material
{
    public MaterialHandle Handle { get; set; } = new(new MemberHandle(0), 0);
    public string Piecemark { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public SteelGrade? Grade { get; set; }
    public Shape? Shape { get; set; }
    public double Weight { get; set; }
    public double ABM_Length { get; set; }
    public string? ABM_ID { get; set; }
    public SurfaceFinish? SurfaceFinish { get; set; }
    public List<Hole> Holes { get; } = new();
    public CustomPropertyMapHandle? CustomPropertyMapHandle { get; set; }

    public static Material? Get(MaterialHandle handle)
    {
        var materials = Member.Get(handle.Member)?.GetMaterial();
        return materials != null && handle.Index >= 0 && handle.Index < materials.Count ? materials[handle.Index] : null;
    }
}

public class Bolt
{
    public Database.BoltHandle Handle { get; set; } = new(new MemberHandle(0), 0);
    public Guid? Guid { get; set; }
    public double Diameter { get; set; }
    public string BoltType { get; set; } = string.Empty;
    public bool IsFieldBolt { get; set; }
    public double Length { get; set; }
    public double GripLength { get; set; }
    public string Finish { get; set; } = string.Empty;
    public string PositionType { get; set; } = string.Empty;
    public double Weight { get; set; }
    public CustomPropertyMapHandle? CustomPropertyMapHandle { get; set; }
}

public class WeldSide
{
    public string WeldContour { get; set; } = string.Empty;
    public double EffectiveThroat { get; set; }
    public string? FinishSymbol { get; set; }
    public double GrooveAngle { get; set; }
    public bool IsLengthOnSymbol { get; set; }
    public bool IsSizeOnSymbol { get; set; }
    public double LeftSetback { get; set; }
    public double RightSetback { get; set; }
    public double RootFace { get; set; }
    public double RootOpening { get; set; }
    public double StitchLeftTermination { get; set; }
    public double StitchLength { get; set; }
    public double StitchRightTermination { get; set; }
    public double StitchSpacing { get; set; }
    public bool UseFilletBackupWeld { get; set; }
    public double WeldLength { get; set; }
    public double WeldSize { get; set; }
    public string WeldType { get; set; } = string.Empty;
}

public class Weld
{
    public Database.WeldHandle Handle { get; set; } = new(new MemberHandle(0), 0);
    public Guid? Guid { get; set; }
    public double WeldSize { get; set; }
    public double WeldLength { get; set; }
    public string WeldType { get; set; } = string.Empty;
    public bool IsFieldWeld { get; set; }
    public string Process { get; set; } = string.Empty;
    public WeldSide? ArrowSide { get; set; }
    public CustomPropertyMapHandle? CustomPropertyMapHandle { get; set; }
}

public class HoleGroup
{
    public HoleGroupHandle Handle { get; set; } = new(new MaterialHandle(new MemberHandle(0), 0), 0);
    public double Diameter { get; set; }
    public double BoltDiameter { get; set; }
    public double SlotLength { get; set; }
    public double SlotRotation { get; set; }

    /// <summary>A hole group is found through the holes of its material that belong to it.</summary>
    public static HoleGroup? Get(HoleGroupHandle handle) =>
        Material.Get(handle.Material)?.Holes
            .Select(h => h.Group)
            .FirstOrDefault(g => g != null && g.Handle.HoleGroupIndex == handle.HoleGroupIndex);
}

public class Hole
{
    public double Diameter { get; set; }
    public string HoleType { get; set; } = string.Empty;
    public Point3D? Location { get; set; }
    public HoleGroup? Group { get; set; }
    public CustomPropertyMapHandle? CustomPropertyMapHandle { get; set; }

    public static Hole? Get(Database.HoleHandle handle)
    {
        var holes = Material.Get(handle.Material)?.Holes;
        return holes != null && handle.Index >= 0 && handle.Index < holes.Count ? holes[handle.Index] : null;
    }
}
