// Stand-in for the CAD program's .NET API (DesignData.SDS2.Database): the job, its tables and
// handles, transactions, the data directory and the licence. The job is held in memory; a test
// builds one, opens it, and the static lookups of the other namespaces read the open job.
using DesignData.SDS2.Detail;
using DesignData.SDS2.Model;

namespace DesignData.SDS2.Database;

public enum LicenseReturnCode
{
    Granted,
    Denied,
    Canceled,
    Unavailable,
}

/// <summary>No licence server stands behind this stand-in: a checkout is always refused.</summary>
public static class Licensing
{
    public static bool HasStoredCredentials => true;

    public static LicenseReturnCode Checkout() => LicenseReturnCode.Unavailable;
}

public static class DataDirectory
{
    public static string Default { get; set; } = string.Empty;

    public static void Open(string path)
    {
    }
}

public class Identifier
{
    public string Name { get; set; } = string.Empty;
}

public class Repository
{
    public static RepositoryList Repositories { get; } = new();

    public string ShadowPath { get; set; } = string.Empty;
    public List<Job> Jobs { get; } = new();

    public IEnumerable<Identifier> JobIdentifiers => Jobs.Select(j => new Identifier { Name = j.Name });

    public static RepositoryList GetAllRepositories() => Repositories;
}

public class RepositoryList : List<Repository>
{
}

public class Version
{
    public static Version ProgramVersion { get; set; } = new() { Major = (int)MajorVersion.SDS2027 };

    public int Major { get; set; }
    public int Minor { get; set; }

    public override string ToString() => $"{Major}.{Minor}";
}

public enum Table
{
    Member,
    MemberBrief,
    Material,
    GroupMember,
    ModelBoltsOfMembers,
    UserDefinedConnections,
}

public enum TableWithDrawings
{
    Detail,
    Submaterial,
    DetailSheet,
    GatherSheet,
    ErectionView,
    ErectionSheet,
}

/// <summary>The in-memory tables need no refresh, so a transaction only marks a scope.</summary>
public sealed class ReadOnlyTransaction : IDisposable
{
    public ReadOnlyTransaction(Job job, bool writeExceptions)
    {
    }

    public void RefreshTable(Table table)
    {
    }

    public void Dispose()
    {
    }
}

public class TableIndexHandle
{
    public TableIndexHandle(int index)
    {
        Index = index;
    }

    public int Index { get; set; }
}

public class MemberHandle : TableIndexHandle
{
    public MemberHandle(int index) : base(index)
    {
    }
}

public class MemberHandleList : List<MemberHandle>
{
}

public class GroupMemberHandle : TableIndexHandle
{
    public GroupMemberHandle(int index) : base(index)
    {
    }
}

public class GridLineHandle : TableIndexHandle
{
    public GridLineHandle(int index) : base(index)
    {
    }
}

public class GridLineHandleList : List<GridLineHandle>
{
}

public class UserDefinedConnectionHandle : TableIndexHandle
{
    public UserDefinedConnectionHandle(int index) : base(index)
    {
    }
}

public class UserDefinedConnectionHandleList : List<UserDefinedConnectionHandle>
{
}

/// <summary>A material by its member and its position in that member's material list.</summary>
public class MaterialHandle
{
    public MaterialHandle(MemberHandle member, int index)
    {
        Member = member;
        Index = index;
    }

    public MemberHandle Member { get; set; }
    public int Index { get; set; }
    public Guid? Guid { get; set; }
}

public class BoltHandle
{
    public BoltHandle(MemberHandle member, int index)
    {
        Member = member;
        Index = index;
    }

    public MemberHandle Member { get; set; }
    public int Index { get; set; }
}

public class WeldHandle
{
    public WeldHandle(MemberHandle member, int index)
    {
        Member = member;
        Index = index;
    }

    public MemberHandle Member { get; set; }
    public int Index { get; set; }
}

public class HoleHandle
{
    public HoleHandle(MaterialHandle material, int index)
    {
        Material = material;
        Index = index;
    }

    public MaterialHandle Material { get; set; }
    public int Index { get; set; }
}

public class HoleGroupHandle
{
    public HoleGroupHandle(MaterialHandle material, int holeGroupIndex)
    {
        Material = material;
        HoleGroupIndex = holeGroupIndex;
    }

    public MaterialHandle Material { get; set; }
    public int HoleGroupIndex { get; set; }
}

public class DrawingHandle
{
    public DrawingHandle(TableWithDrawings table, int index)
    {
        Table = table;
        Index = index;
    }

    public TableWithDrawings Table { get; set; }
    public int Index { get; set; }
}

/// <summary>
/// One job held in memory. A test fills its lists, then calls <see cref="Open"/>; the static
/// lookups (Member.Get, Drawing.Get, Setup.Job.Get, ...) read the job that is open.
/// </summary>
public class Job
{
    public static Identifier Default { get; set; } = new();

    internal static Job? Current { get; private set; }

    public string Name { get; set; } = string.Empty;

    public List<Member> MemberList { get; } = new();
    public List<GroupMember> GroupMemberList { get; } = new();
    public List<GridLine> GridLineList { get; } = new();
    public List<UserDefinedConnection> UserDefinedConnectionList { get; } = new();
    public List<Drawing> DrawingList { get; } = new();
    public Setup.Job Setup { get; set; } = new();
    public Setup.MaterialFile MaterialFile { get; set; } = new();
    public Setup.Fabricator Fabricator { get; set; } = new();
    public Setup.UserSettings UserSettings { get; set; } = new();

    public MemberHandleList Members
    {
        get
        {
            var handles = new MemberHandleList();
            handles.AddRange(MemberList.Select(m => m.Handle));
            return handles;
        }
    }

    public UserDefinedConnectionHandleList UserDefinedConnections
    {
        get
        {
            var handles = new UserDefinedConnectionHandleList();
            handles.AddRange(UserDefinedConnectionList.Select(u => u.Handle));
            return handles;
        }
    }

    public static Job FindJob(Identifier identifier) =>
        Repository.Repositories.SelectMany(r => r.Jobs).First(j => j.Name == identifier.Name);

    /// <summary>Opens the job; each part's handle then names its member and position.</summary>
    public bool Open()
    {
        foreach (var member in MemberList)
        {
            member.GetMaterial();
            member.GetBolts();
            member.GetWelds();
        }
        Current = this;
        return true;
    }

    public GridLineHandleList GetGridLineHandles()
    {
        var handles = new GridLineHandleList();
        handles.AddRange(GridLineList.Select(g => g.Handle));
        return handles;
    }

    public List<GroupMemberHandle> GetGroupMemberHandles() => GroupMemberList.Select(g => g.Handle).ToList();

    public List<DrawingHandle> GetDrawingHandles(TableWithDrawings table) =>
        DrawingList.Where(d => d.DrawingType == table).Select(d => d.Handle).ToList();
}
