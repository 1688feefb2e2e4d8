/*
 * Lists the ways a bill of materials entry and the model can disagree; JSON uses member names, not
 * numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace sds2_mcp;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BomModelDifferenceType
{
    PiecemarkMismatch,
    QuantityMismatch,
    LengthMismatch,
    GradeMismatch,
    DescriptionMismatch,
    WeightMismatch,
    SurfaceFinishMismatch,
    AdvanceMillMismatch,
    MajorMarkMismatch,
    OnlyInBOM,
    OnlyInModel
}
