using DesignData.SDS2.Exceptions;

namespace sds2_mcp
{

    /// <summary>
    /// A set of structural properties
    /// </summary>
    public record CommonStructuralPropertiesData(double? Ix, double? Iy, double? J, double? Cw, double? Sx, double? Sy, double? Zx, double? Zy, double? Area, double? rx, double? ry, string Reference) : StructuralPropertiesData(Reference);

    /// <summary>
    /// A record for channels or tees
    /// </summary>
    public record ChannelTeeStructuralPropertiesData(double? Ix, double? Iy, double? J, double? Cw, double? Sx, double? Sy, double? Zx, double? Zy, double? Area, double? rx, double? ry, double? R0, string Reference) : CommonStructuralPropertiesData(Ix, Iy, J, Cw, Sx, Sy, Zx, Zy, Area, rx, ry, Reference);

    /// <summary>
    /// A record for common shapes with several radii of gyration
    /// </summary>
    public record FullStructuralPropertiesData(double? Ix, double? Iy, double? J, double? Cw, double? Sx, double? Sy, double? Zx, double? Zy, double? Area, double? rx, double? ry, double? R0, double? Iz, string Reference) : CommonStructuralPropertiesData(Ix, Iy, J, Cw, Sx, Sy, Zx, Zy, Area, rx, ry, Reference);

    /// <summary>
    /// A record for hollow structural tubing
    /// </summary>
    public record TubeStructuralPropertiesData(double? Ix, double? Iy, double? J, double? Cw, double? Sx, double? Sy, double? Zx, double? Zy, double? Area, double? rx, double? ry, double? DesignThickness, string Reference) : CommonStructuralPropertiesData(Ix, Iy, J, Cw, Sx, Sy, Zx, Zy, Area, rx, ry, Reference);

    /// <summary>
    /// A record for open web steel joists
    /// </summary>
    public record JoistStructuralPropertiesData(double? Ix, double? Area, string Reference) : StructuralPropertiesData(Reference);
}
