// Stand-in for the CAD program's .NET API (DesignData.SDS2.Model): members, their ends and
// components. Plain classes a test fills; the static Get lookups read the job that is open and
// give null for what it does not hold.
using DesignData.SDS2.Database;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Python;

namespace DesignData.SDS2.Model;

public class MemberType
{
    public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}

/// <summary>One end of a member.</summary>
public class MemberEnd
{
    public Point3D? Location { get; set; }
    public ConnectionComponent? ConnectionComponent { get; set; }
    public MomentSpecification? MomentSpecification { get; set; }
}

public class MemberEndList : List<MemberEnd>
{
}

public class MaterialList : List<Material>
{
}

public class BoltList : List<Bolt>
{
}

public class WeldList : List<Weld>
{
}

public class MemberBrief
{
    public MemberHandle Handle { get; set; } = new(0);
    public MemberType? MemberType { get; set; }
    public Setup.Sequence? Sequence { get; set; }
    public string Grade { get; set; } = string.Empty;
    public MemberEnd? Left { get; set; }
    public MemberEnd? Right { get; set; }
    public CustomPropertyMapHandle? CustomPropertyMapHandle { get; set; }

    public static MemberBrief? Get(MemberHandle handle) => Member.Get(handle);
}

public class Member : MemberBrief
{
    public string Piecemark { get; set; } = string.Empty;
    public string MemberTypeDescription { get; set; } = string.Empty;
    public string SectionSize { get; set; } = string.Empty;
    public string Approval { get; set; } = string.Empty;
    public List<Material> Materials { get; } = new();
    public List<Bolt> Bolts { get; } = new();
    public List<Weld> Welds { get; } = new();
    public List<Component> Components { get; } = new();

    public MemberEndList Ends
    {
        get
        {
            var ends = new MemberEndList();
            if (Left != null) ends.Add(Left);
            if (Right != null) ends.Add(Right);
            return ends;
        }
    }

    public static new Member? Get(MemberHandle handle) =>
        Database.Job.Current?.MemberList.FirstOrDefault(m => m.Handle.Index == handle.Index);

    /// <summary>The member's materials, each handle set to this member and its position.</summary>
    public MaterialList GetMaterial()
    {
        var list = new MaterialList();
        for (int i = 0; i < Materials.Count; i++)
        {
            Materials[i].Handle.Member = Handle;
            Materials[i].Handle.Index = i;
            list.Add(Materials[i]);
        }
        return list;
    }

    public BoltList GetBolts()
    {
        var list = new BoltList();
        for (int i = 0; i < Bolts.Count; i++)
        {
            Bolts[i].Handle = new BoltHandle(Handle, i);
            list.Add(Bolts[i]);
        }
        return list;
    }

    public WeldList GetWelds()
    {
        var list = new WeldList();
        for (int i = 0; i < Welds.Count; i++)
        {
            Welds[i].Handle = new WeldHandle(Handle, i);
            list.Add(Welds[i]);
        }
        return list;
    }

    public IEnumerable<Component> GetComponents() => Components;

    /// <summary>The groups whose main member or submembers include this member.</summary>
    public List<GroupMemberHandle> AllGroups() =>
        (Database.Job.Current?.GroupMemberList ?? new())
            .Where(g => g.MainMemberHandle.Index == Handle.Index || g.Submembers.Any(s => s.Index == Handle.Index))
            .Select(g => g.Handle)
            .ToList();
}

/// <summary>A custom member, whose behaviour is defined by a Python object.</summary>
public class PythonMember : Member
{
    public DynamicPython? PythonObject { get; set; }
}

public class Component
{
}

public abstract class ConnectionSpecification
{
    public double BoltDiameter { get; set; }
}

public class AutoStandardSpecification : ConnectionSpecification { }
public class BearingSpecification : ConnectionSpecification { }
public class BentPlateSpecification : ConnectionSpecification { }
public class ClipAngleSpecification : ConnectionSpecification { }
public class ColumnAutoBaseCapPlateSpecification : ConnectionSpecification { }
public class ColumnUserBaseCapPlateSpecification : ConnectionSpecification { }
public class EndPlateSpecification : ConnectionSpecification { }
public class FlushFramedShearSpecification : ConnectionSpecification { }
public class FullyWeldedSpecification : ConnectionSpecification { }
public class HorzBracePlateSpecification : ConnectionSpecification { }
public class PlainEndSpecification : ConnectionSpecification { }
public class SeatedSpecification : ConnectionSpecification { }
public class ShearTabSpecification : ConnectionSpecification { }
public class SplicePlateSpecification : ConnectionSpecification { }
public class UserDefinedSpecification : ConnectionSpecification { }
public class VertBracePlateSpecification : ConnectionSpecification { }

public class MomentSpecification
{
    public double Moment { get; set; }
}

/// <summary>The materials, bolts and welds a connection created.</summary>
public class CreatedConnectionMaterial
{
    public List<Material> Materials { get; } = new();
    public List<Bolt> Bolts { get; } = new();
    public List<Weld> Welds { get; } = new();
}

public class ConnectionComponent : Component
{
    public ConnectionSpecification? DesignedSpecification { get; set; }
    public ConnectionSpecification? InputSpecification { get; set; }
    public string? ConnectionChangedMessage { get; set; }
    public string? ConnectionFailureMessage { get; set; }
    public double MaxCompression { get; set; }
    public double MaxCompressionUnity { get; set; }
    public double MaxMoment { get; set; }
    public double MaxMomentUnity { get; set; }
    public double MaxPanelMoment { get; set; }
    public double MaxPanelMomentUnity { get; set; }
    public double MaxShear { get; set; }
    public double MaxShearUnity { get; set; }
    public double MaxTension { get; set; }
    public double MaxTensionUnity { get; set; }
    public double MaxTyingResistance { get; set; }
    public double MaxTyingResistanceUnity { get; set; }
    public CreatedConnectionMaterial CreatedMaterial { get; set; } = new();

    public CreatedConnectionMaterial FindCreatedMaterial() => CreatedMaterial;
}

/// <summary>What a user-defined connection applies to: the name of a member type.</summary>
public class UserDefinedConnectionCondition
{
    public string MemberType { get; set; } = string.Empty;
}

public class UserDefinedConnection
{
    public UserDefinedConnectionHandle Handle { get; set; } = new(0);
    public string Name { get; set; } = string.Empty;
    public UserDefinedConnectionCondition Condition { get; set; } = new();
    public ConnectionSpecification? InputSpecification { get; set; }

    public ConnectionSpecification? GetInputSpecification() => InputSpecification;

    public static UserDefinedConnection? Get(UserDefinedConnectionHandle handle) =>
        Database.Job.Current?.UserDefinedConnectionList.FirstOrDefault(u => u.Handle.Index == handle.Index);

    public static UserDefinedConnection? Find(string name) =>
        Database.Job.Current?.UserDefinedConnectionList.FirstOrDefault(u => u.Name == name);
}

public class GroupMember
{
    public GroupMemberHandle Handle { get; set; } = new(0);
    public string Description { get; set; } = string.Empty;
    public Guid? Guid { get; set; }
    public bool IsGalvanized { get; set; }
    public bool IsMainViewLockedToMainMember { get; set; }
    public bool IsMarkedForDetailing { get; set; }
    public MemberHandle MainMemberHandle { get; set; } = new(0);
    public string Piecemark { get; set; } = string.Empty;
    public MemberHandle PiecemarkMemberHandle { get; set; } = new(0);
    public bool ShouldMaterialMarksBeOnDetail { get; set; }
    public bool ShouldOrganizeBOMBySubmember { get; set; }
    public bool ShouldSectionSizesBeOnDetail { get; set; }
    public bool ShouldSubmemberMarksBeOnDetail { get; set; }
    public List<MemberHandle> Submembers { get; } = new();
    public CustomPropertyMapHandle? CustomPropertyMapHandle { get; set; }

    public List<MemberHandle> GetSubmemberHandles() => new(Submembers);

    public static GroupMember? Get(GroupMemberHandle handle) =>
        Database.Job.Current?.GroupMemberList.FirstOrDefault(g => g.Handle.Index == handle.Index);
}

public enum GridType
{
    Straight,
    StraightFinite,
    Curved,
    CurvedFinite,
}

public enum ArcType
{
    None,
    Clockwise,
    Counterclockwise,
}

public enum LineType
{
    Solid,
    Dashed,
}

public enum ViewType
{
    Plan,
    Elevation,
}

public class GridLine
{
    public GridLineHandle Handle { get; set; } = new(0);
    public string Name { get; set; } = string.Empty;
    public ArcType ArcType { get; set; }
    public double DepthIn { get; set; }
    public double DepthOut { get; set; }
    public double GridBubbleOffset { get; set; }
    public Matrix ToGlobalCoordinates { get; set; } = new();
    public GridType GridType { get; set; }
    public bool IsAutoPinPermitted { get; set; }
    public bool IsForDetail { get; set; }
    public LineType LineType { get; set; }
    public double Radius { get; set; }
    public BoundingBox2D ViewBounds2D { get; set; } = new();
    public ViewType ViewType { get; set; }

    /// <summary>The in-memory table is always current.</summary>
    public static void RefreshDatabaseTable()
    {
    }

    public static GridLine? Get(GridLineHandle handle) =>
        Database.Job.Current?.GridLineList.FirstOrDefault(g => g.Handle.Index == handle.Index);
}

public enum CustomPropertyValueType
{
    NotFound,
    String,
    Double,
    Measurement,
    Boolean,
    DateTime,
}

public class CustomPropertyMapHandle
{
    public CustomPropertyMapHandle(CustomPropertyMap map)
    {
        Map = map;
    }

    public CustomPropertyMap Map { get; }
}

/// <summary>
/// The custom property values of one item. Which names exist, and their types, is read from the
/// open job's schema for the item type; a name in the schema with no stored value reads as unset.
/// </summary>
public class CustomPropertyMap
{
    public Setup.CustomPropertyItemType ItemType { get; set; }
    public Dictionary<string, object?> Values { get; } = new();

    public static CustomPropertyMap Get(CustomPropertyMapHandle handle) => handle.Map;

    public CustomPropertyValueType GetPropertyType(string name) =>
        Setup.CustomPropertySchema.Get(ItemType).FirstOrDefault(d => d.Name == name)?.ValueType
        ?? CustomPropertyValueType.NotFound;

    public bool Get(string name, ref string value) => Read(name, ref value);

    public bool Get(string name, ref double value) => Read(name, ref value);

    public bool Get(string name, ref bool value) => Read(name, ref value);

    public bool Get(string name, ref DateTime? value) => Read(name, ref value);

    private bool Read<T>(string name, ref T value)
    {
        if (Values.TryGetValue(name, out object? stored) && stored is T typed)
        {
            value = typed;
            return true;
        }
        return false;
    }
}
