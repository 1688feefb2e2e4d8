using System.Text.Json;
using System.Text.Json.Serialization;
using FloatMathUtils;

namespace sds2_mcp;
/// <summary>
/// No JsonConverter here, so this enum would serialize as numbers.
/// </summary>
internal enum ConnectionComponentSpecType
{
    Input,
    /// <summary>
    /// When connections are designed, these details identify the resulting shapes that were fully detailed and added by SDS/2. *READ-ONLY*
    /// </summary>
    Designed
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MemberEnd
{
    Left,
    Right,
    // old data should be upgraded since description is "a single word or phrase ... that is not necessarily intuitive"
    // but they are supported anyway and treated as synonyms of left/right (matching the values of BottomTop)
    Bottom=0, 
    Top=1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShapeFamily
{
    None,
    /// <summary>
    /// Each comment lists the section names grouped under the family.
    /// </summary>
    WideFlange, // W and M
    Angle, // L and LL
    Channel, // C and MC
    Tube, // TS, HSS round, HSS rect
    Pipe, // PIPE
    RoundBar, // ROUND
    WeldedWideFlange, // W-SHAPE
    WeldedBox, // BOX
    STee, // S-TEE
    WTee, // W-TEE
    SFlange, // S-FLANGE
    Joist, // K-SERIES, LH-SERIES, DLH-SERIES
    ColdFormedChannel, // C, CS
    ColdFormedZ, // SIGMA, Z
    Cruciform, // SPLICE
    Rail, // CRANE-RAIL, RECTANGULAR-BAR, RECTANGULAR-PLATE
    BeadedFlat, // FLAT
    Clevis, // CLEVIS
    Turnbuckle, // TURNBUCKLE
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WeldedShapeWeldType
{
    None,
    Fillet,
    SingleBevelGroove,
    SingleBevelGrooveFillet,
    DoubleBevelGroove
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SeismicAccessHoleType
{
    /// <summary>
    /// Letter members hold their character codes (A is 65), so None at 0 never collides with them.
    /// </summary>
    None,
    A = 'A',
    B = 'B',
    C = 'C',
    D = 'D',
    E = 'E',
    F = 'F',
    G = 'G',
    H = 'H',
    I = 'I',
    J = 'J',
    K = 'K',
    L = 'L',
    M = 'M',
    N = 'N',
}

/// <summary>CAL connection type.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConnectionType
{
    AutoStandard,
    Bearing,
    BentPlate,
    ClipAngle,
    ColumnAutoBaseCapPlate,
    ColumnUserBaseCapPlate,
    EndPlate,
    FlushFramedShear,
    FullyWelded,
    HorzBracePlate,
    PlainEnd,
    Seated,
    ShearTab,
    SplicePlate,
    UserDefined,
    VertBracePlate,
}
