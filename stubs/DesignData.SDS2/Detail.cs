// Stand-in for the CAD program's .NET API (DesignData.SDS2.Detail): drawings, their status and
// their bills of material. The static lookups read the drawings of the job that is open.
using DesignData.SDS2.Database;

namespace DesignData.SDS2.Detail;

public enum PiecemarkType
{
    Major,
    Minor,
}

public class DrawingStatus
{
    public string ApprovalStatus { get; set; } = string.Empty;
    public DateTime? FabricatedDate { get; set; }
    /// <summary>The name of the sheet the drawing is placed on, empty when it is on none.</summary>
    public string Sheet { get; set; } = string.Empty;
}

public class BillOfMaterialLine
{
    public string Piecemark { get; set; } = string.Empty;
    public string MinorMark { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Grade { get; set; } = string.Empty;
    public double Length { get; set; }
    public int UnitQuantity { get; set; }
    public int TotalQuantity { get; set; }
    public double UnitWeight { get; set; }
    public double TotalWeight { get; set; }
    public string Revision { get; set; } = string.Empty;
    public string LineNumber { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public bool IsLineHidden { get; set; }
    public string SurfaceFinish { get; set; } = string.Empty;
    public string AdvanceMill { get; set; } = string.Empty;
}

public class BillOfMaterialSequence
{
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string AdvanceMill { get; set; } = string.Empty;
}

public class BillOfMaterial
{
    public List<BillOfMaterialLine> Lines { get; } = new();
    public List<BillOfMaterialSequence> Sequences { get; } = new();

    public List<BillOfMaterialLine> GetLines() => new(Lines);

    public List<BillOfMaterialSequence> GetSequences() => new(Sequences);
}

public class Drawing
{
    public DrawingHandle Handle { get; set; } = new(TableWithDrawings.Detail, 0);
    public TableWithDrawings DrawingType => Handle.Table;
    public string Name { get; set; } = string.Empty;
    public DrawingStatus Status { get; set; } = new();
    public BillOfMaterial BillOfMaterial { get; set; } = new();
    /// <summary>The piecemarks the drawing is linked to.</summary>
    public List<(PiecemarkType Type, string Piecemark)> Piecemarks { get; } = new();
    /// <summary>The members drawn on the drawing (erection views).</summary>
    public List<MemberHandle> Members { get; } = new();

    private static IEnumerable<Drawing> All => Job.Current?.DrawingList ?? new List<Drawing>();

    public static Drawing? Get(DrawingHandle handle) =>
        All.FirstOrDefault(d => d.DrawingType == handle.Table && d.Handle.Index == handle.Index);

    public static Drawing? Get(TableWithDrawings table, string name) =>
        All.FirstOrDefault(d => d.DrawingType == table && d.Name == name);

    public static List<Drawing> Find(PiecemarkType type, string piecemark) =>
        All.Where(d => d.Piecemarks.Contains((type, piecemark))).ToList();
}
