// Stand-in for the CAD program's .NET API (DesignData.SDS2.Setup): the job's setup (sequences,
// zones, steel grades, custom property schemas) and the other setup singletons. Each Get() reads
// the job that is open.
using DesignData.SDS2.Model;

namespace DesignData.SDS2.Setup;

public class Sequence
{
    public string Name { get; set; } = string.Empty;
}

public class JobZone
{
    public string Name { get; set; } = string.Empty;
    public List<Sequence> Sequences { get; } = new();
}

public class SteelGrade
{
    public string Name { get; set; } = string.Empty;
    public double Fy { get; set; }
    public double Fu { get; set; }
    public string GradeType { get; set; } = string.Empty;
}

public class SteelGradeList : List<SteelGrade>
{
}

public enum CustomPropertyItemType
{
    Member,
    Material,
    Bolt,
    Weld,
    Hole,
    GroupMember,
}

public class CustomPropertyDefinition
{
    public string Name { get; set; } = string.Empty;
    public CustomPropertyValueType ValueType { get; set; }
}

/// <summary>The custom properties defined for one item type.</summary>
public class CustomPropertySchema : List<CustomPropertyDefinition>
{
    public static CustomPropertySchema Get(CustomPropertyItemType itemType) =>
        Job.Get().CustomPropertySchemas.GetValueOrDefault(itemType) ?? new CustomPropertySchema();
}

public class Job
{
    public List<Sequence> Sequences { get; } = new();
    public List<JobZone> Zones { get; } = new();
    public SteelGradeList RolledSectionSteelGrades { get; } = new();
    public SteelGradeList AngleShapeSteelGrades { get; } = new();
    public SteelGradeList ChannelShapeSteelGrades { get; } = new();
    public SteelGradeList TeeShapeSteelGrades { get; } = new();
    public SteelGradeList PipeShapeSteelGrades { get; } = new();
    public SteelGradeList TubeShapeSteelGrades { get; } = new();
    public SteelGradeList MiscSteelGrades { get; } = new();
    public SteelGradeList PlateSteelGrades { get; } = new();
    public SteelGradeList TurnbuckleAndClevisSteelGrades { get; } = new();
    public Dictionary<CustomPropertyItemType, CustomPropertySchema> CustomPropertySchemas { get; } = new();

    public static Job Get() => Database.Job.Current!.Setup;
}

public class Fabricator
{
    public string Name { get; set; } = string.Empty;

    public static Fabricator Get() => Database.Job.Current!.Fabricator;
}

public class UserSettings
{
    public string UserName { get; set; } = string.Empty;

    public static UserSettings Get() => Database.Job.Current!.UserSettings;
}
