// Stand-in for the CAD program's .NET API (DesignData.SDS2.Setup): the material file (shape
// catalogue) with one class per shape family, and their structural properties. Every value is
// what the test that builds the catalogue put in.
using DesignData.SDS2.Exceptions;

namespace DesignData.SDS2.Setup;

public enum WeldedShapeWeldType
{
    None,
    Fillet,
    SingleBevelGroove,
    SingleBevelGrooveFillet,
    DoubleBevelGroove,
}

public enum SeismicAccessHoleType
{
    None,
    A = 'A', B = 'B', C = 'C', D = 'D', E = 'E', F = 'F', G = 'G',
    H = 'H', I = 'I', J = 'J', K = 'K', L = 'L', M = 'M', N = 'N',
}

public enum JoistType
{
    K,
    LH,
    DLH,
}

public enum CruciformSubType
{
    WFWT,
    WFPL,
    PLWT,
    PL,
}

public class StructuralPropertyValue
{
    public double UsedValue { get; set; }
}

public class CommonStructuralProperties
{
    public StructuralPropertyValue Ix { get; set; } = new();
    public StructuralPropertyValue Iy { get; set; } = new();
    public StructuralPropertyValue J { get; set; } = new();
    public StructuralPropertyValue Cw { get; set; } = new();
    public StructuralPropertyValue Sx { get; set; } = new();
    public StructuralPropertyValue Sy { get; set; } = new();
    public StructuralPropertyValue Zx { get; set; } = new();
    public StructuralPropertyValue Zy { get; set; } = new();
    public StructuralPropertyValue Area { get; set; } = new();
    public StructuralPropertyValue rx { get; set; } = new();
    public StructuralPropertyValue ry { get; set; } = new();
    public string Reference { get; set; } = string.Empty;
}

public class ChannelTeeStructuralProperties : CommonStructuralProperties
{
    public StructuralPropertyValue R0 { get; set; } = new();
}

public class FullStructuralProperties : ChannelTeeStructuralProperties
{
    public StructuralPropertyValue Iz { get; set; } = new();
}

public class TubeStructuralProperties : CommonStructuralProperties
{
    public StructuralPropertyValue DesignThickness { get; set; } = new();
}

public class JoistStructuralProperties
{
    public double Ix { get; set; }
    public double Area { get; set; }
    public string Reference { get; set; } = string.Empty;
}

public abstract class Shape
{
    public string SectionSize { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public string SourceReference { get; set; } = string.Empty;

    /// <summary>Structural properties by grade name; the empty name holds those of the default grade.</summary>
    public Dictionary<string, object> StructuralProperties { get; } = new(StringComparer.OrdinalIgnoreCase);

    protected T? StructuralPropertiesFor<T>(SteelGrade? grade) where T : class =>
        StructuralProperties.GetValueOrDefault(grade?.Name ?? string.Empty) as T;
}

public abstract class RolledShape : Shape
{
    public double WeightPerUnitFoot { get; set; }
}

/// <summary>The rolled shapes with flanges and a web: W, S, C and the tees.</summary>
public abstract class FlangedShape : RolledShape
{
    public double Depth { get; set; }
    public double NominalDepth { get; set; }
    public double FlangeWidth { get; set; }
    public double FlangeThickness { get; set; }
    public double WebThickness { get; set; }
    public double KDetail { get; set; }
    public double KDesign { get; set; }
    public double FlangeGage { get; set; }
    public double FlangeBevel { get; set; }
}

public class WideFlangeShape : FlangedShape
{
    public double K1 { get; set; }
    public SeismicAccessHoleType SeismicAccessHole { get; set; }
    public double Radius { get; set; }

    public CommonStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<CommonStructuralProperties>(grade);
}

public class SFlangeShape : FlangedShape
{
    public CommonStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<CommonStructuralProperties>(grade);
}

public class ChannelShape : FlangedShape
{
    public double Radius { get; set; }

    public ChannelTeeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<ChannelTeeStructuralProperties>(grade);
}

public class WTeeShape : FlangedShape
{
    public double Radius { get; set; }

    public ChannelTeeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<ChannelTeeStructuralProperties>(grade);
}

public class STeeShape : FlangedShape
{
    public ChannelTeeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<ChannelTeeStructuralProperties>(grade);
}

public class AngleShape : Shape
{
    public double WeightPerUnitFoot { get; set; }
    public double LongLeg { get; set; }
    public double ShortLeg { get; set; }
    public double Thickness { get; set; }
    public double ShortLegGage1 { get; set; }
    public double ShortLegGage2 { get; set; }
    public double ShortLegGage3 { get; set; }
    public double LongLegGage1 { get; set; }
    public double LongLegGage2 { get; set; }
    public double LongLegGage3 { get; set; }
    public double K { get; set; }
    public double Radius { get; set; }

    public FullStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<FullStructuralProperties>(grade);
}

public class TubeShape : Shape
{
    public double WeightPerUnitFoot { get; set; }
    public double LongDepth { get; set; }
    public double ShortDepth { get; set; }
    public double Thickness { get; set; }
    public double Radius { get; set; }

    public TubeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<TubeStructuralProperties>(grade);
}

public class PipeShape : RolledShape
{
    public double Depth { get; set; }
    public double NominalDepth { get; set; }
    public double Thickness { get; set; }

    public TubeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<TubeStructuralProperties>(grade);
}

public class RoundBarShape : Shape
{
    public double BarDiameter { get; set; }
}

public class WeldedWideFlangeShape : Shape
{
    public double WeightPerUnitFoot { get; set; }
    public double Depth { get; set; }
    public double NominalDepth { get; set; }
    public double TopFlangeWidth { get; set; }
    public double TopFlangeThickness { get; set; }
    public double BtmFlangeWidth { get; set; }
    public double BtmFlangeThickness { get; set; }
    public double WebThickness { get; set; }
    public double TopFlangeGage { get; set; }
    public double BtmFlangeGage { get; set; }
    public double TopFlangeNearSideWeldSize { get; set; }
    public WeldedShapeWeldType TopFlangeNearSideWeldType { get; set; }
    public double TopFlangeFarSideWeldSize { get; set; }
    public WeldedShapeWeldType TopFlangeFarSideWeldType { get; set; }
    public double BtmFlangeNearSideWeldSize { get; set; }
    public WeldedShapeWeldType BtmFlangeNearSideWeldType { get; set; }
    public double BtmFlangeFarSideWeldSize { get; set; }
    public WeldedShapeWeldType BtmFlangeFarSideWeldType { get; set; }

    public CommonStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<CommonStructuralProperties>(grade);
}

public class WeldedBoxShape : Shape
{
    public double WeightPerUnitFoot { get; set; }
    public double Depth { get; set; }
    public double TopFlangeWidth { get; set; }
    public double TopFlangeThickness { get; set; }
    public double BtmFlangeWidth { get; set; }
    public double BtmFlangeThickness { get; set; }
    public double WebThickness { get; set; }
    public double OutToOut { get; set; }
    public double TopFlangeWeldSize { get; set; }
    public WeldedShapeWeldType TopFlangeWeldType { get; set; }
    public double BtmFlangeWeldSize { get; set; }
    public WeldedShapeWeldType BtmFlangeWeldType { get; set; }

    public CommonStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<CommonStructuralProperties>(grade);
}

public class JoistShape : Shape
{
    public JoistType JoistType { get; set; }
    public double Depth { get; set; }
    public Shape? TopChordShape { get; set; }
    public Shape? BottomChordShape { get; set; }
    public Shape? ShoeShape { get; set; }
    public double ShoeLength { get; set; }
    public double ShoeDepth { get; set; }
    public double ShoeGage { get; set; }
    public double TopChordGage { get; set; }
    public double BottomChordReferenceSetback { get; set; }
    public double FillerThickness { get; set; }

    public JoistStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<JoistStructuralProperties>(grade);
}

public class RailShape : Shape
{
    public double WeightPerUnitYard { get; set; }
    public double Depth { get; set; }
    public double WebGage { get; set; }
    public double BaseWidth { get; set; }
    public double BaseThicknessAtEdge { get; set; }
    public double BaseThicknessAtCenter { get; set; }
    public double HeadWidthBottom { get; set; }
    public double HeadWidthTop { get; set; }
    public double HeadRadius { get; set; }
    public double WebThickness { get; set; }
    public double WebLength { get; set; }
    public double WebRadius { get; set; }
    public double BaseTopRadius { get; set; }
    public double BaseInsideRadius { get; set; }
    public double HeadInsideRadius { get; set; }
    public double HeadTopRadius { get; set; }
}

public class ColdFormedChannelShape : RolledShape
{
    public double Depth { get; set; }
    public double NominalDepth { get; set; }
    public double Thickness { get; set; }
    public double Radius { get; set; }
    public double TopFlangeWidth { get; set; }
    public double TopFlangeGage1 { get; set; }
    public double TopFlangeGage2 { get; set; }
    public double TopFlangeAngle { get; set; }
    public double TopLipLength { get; set; }
    public double TopLipAngle { get; set; }
    public double TopLipReturnAngle { get; set; }
    public double TopLipReturnLength { get; set; }
    public double BottomFlangeWidth { get; set; }
    public double BottomFlangeGage1 { get; set; }
    public double BottomFlangeGage2 { get; set; }
    public double BottomFlangeAngle { get; set; }
    public double BottomLipLength { get; set; }
    public double BottomLipAngle { get; set; }
    public double BottomLipReturnAngle { get; set; }
    public double BottomLipReturnLength { get; set; }
    public double WebGage1 { get; set; }
    public double WebGage2 { get; set; }
    public double WebGage3 { get; set; }

    public ChannelTeeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<ChannelTeeStructuralProperties>(grade);
}

public class ColdFormedZShape : RolledShape
{
    public double Depth { get; set; }
    public double NominalDepth { get; set; }
    public double Thickness { get; set; }
    public double Radius { get; set; }
    public double WebAngle { get; set; }
    public double TopFlangeWidth { get; set; }
    public double TopFlangeGage { get; set; }
    public double TopLipLength { get; set; }
    public double TopLipAngle { get; set; }
    public double TopLipReturnAngle { get; set; }
    public double TopLipReturnLength { get; set; }
    public double BottomFlangeWidth { get; set; }
    public double BottomFlangeGage { get; set; }
    public double BottomLipLength { get; set; }
    public double BottomLipAngle { get; set; }
    public double BottomLipReturnAngle { get; set; }
    public double BottomLipReturnLength { get; set; }
    public double WebGage1 { get; set; }
    public double WebGage2 { get; set; }
    public double WebGage3 { get; set; }

    public ChannelTeeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<ChannelTeeStructuralProperties>(grade);
}

public abstract class CruciformShape : Shape
{
    public abstract CruciformSubType CruciformSubType { get; }

    public ChannelTeeStructuralProperties? GetStructuralProperties(SteelGrade? grade) => StructuralPropertiesFor<ChannelTeeStructuralProperties>(grade);
}

/// <summary>A wide flange with a tee on each side.</summary>
public class WFWTCruciformShape : CruciformShape
{
    public override CruciformSubType CruciformSubType => CruciformSubType.WFWT;
    public string WideFlangeSectionSize { get; set; } = string.Empty;
    public string NSTeeSectionSize { get; set; } = string.Empty;
    public string FSTeeSectionSize { get; set; } = string.Empty;
    public WeldedShapeWeldType NSTeeWeldType { get; set; }
    public double NSTeeWeldSize { get; set; }
    public WeldedShapeWeldType FSTeeWeldType { get; set; }
    public double FSTeeWeldSize { get; set; }
}

/// <summary>A wide flange with a plate tee on each side.</summary>
public class WFPLCruciformShape : CruciformShape
{
    public override CruciformSubType CruciformSubType => CruciformSubType.WFPL;
    public string WideFlangeSectionSize { get; set; } = string.Empty;
    public double NSTeeDepth { get; set; }
    public double NSTeeWebThickness { get; set; }
    public double NSTeeFlangeWidth { get; set; }
    public double NSTeeFlangeThickness { get; set; }
    public double NSTeeFlangeGauge { get; set; }
    public double FSTeeDepth { get; set; }
    public double FSTeeWebThickness { get; set; }
    public double FSTeeFlangeWidth { get; set; }
    public double FSTeeFlangeThickness { get; set; }
    public double FSTeeFlangeGauge { get; set; }
    public WeldedShapeWeldType NSTeeWeldType { get; set; }
    public double NSTeeWeldSize { get; set; }
    public WeldedShapeWeldType FSTeeWeldType { get; set; }
    public double FSTeeWeldSize { get; set; }
    public WeldedShapeWeldType NSTeeFlangeWeldType { get; set; }
    public double NSTeeFlangeWeldSize { get; set; }
    public WeldedShapeWeldType FSTeeFlangeWeldType { get; set; }
    public double FSTeeFlangeWeldSize { get; set; }
}

/// <summary>A plate girder with a tee on each side.</summary>
public class PLWTCruciformShape : CruciformShape
{
    public override CruciformSubType CruciformSubType => CruciformSubType.PLWT;
    public string NSTeeSectionSize { get; set; } = string.Empty;
    public string FSTeeSectionSize { get; set; } = string.Empty;
    public double Depth { get; set; }
    public double WebThickness { get; set; }
    public double TopFlangeWidth { get; set; }
    public double TopFlangeThickness { get; set; }
    public double TopFlangeGauge { get; set; }
    public double BtmFlangeWidth { get; set; }
    public double BtmFlangeThickness { get; set; }
    public double BtmFlangeGauge { get; set; }
    public WeldedShapeWeldType NSTeeWeldType { get; set; }
    public double NSTeeWeldSize { get; set; }
    public WeldedShapeWeldType FSTeeWeldType { get; set; }
    public double FSTeeWeldSize { get; set; }
    public WeldedShapeWeldType TopFlangeWeldType { get; set; }
    public double TopFlangeWeldSize { get; set; }
    public WeldedShapeWeldType BtmFlangeWeldType { get; set; }
    public double BtmFlangeWeldSize { get; set; }
}

/// <summary>A plate girder with a plate tee on each side.</summary>
public class PLCruciformShape : CruciformShape
{
    public override CruciformSubType CruciformSubType => CruciformSubType.PL;
    public double Depth { get; set; }
    public double WebThickness { get; set; }
    public double TopFlangeWidth { get; set; }
    public double TopFlangeThickness { get; set; }
    public double TopFlangeGauge { get; set; }
    public double BtmFlangeWidth { get; set; }
    public double BtmFlangeThickness { get; set; }
    public double BtmFlangeGauge { get; set; }
    public double NSTeeDepth { get; set; }
    public double NSTeeWebThickness { get; set; }
    public double NSTeeFlangeWidth { get; set; }
    public double NSTeeFlangeThickness { get; set; }
    public double NSTeeFlangeGauge { get; set; }
    public double FSTeeDepth { get; set; }
    public double FSTeeWebThickness { get; set; }
    public double FSTeeFlangeWidth { get; set; }
    public double FSTeeFlangeThickness { get; set; }
    public double FSTeeFlangeGauge { get; set; }
    public WeldedShapeWeldType NSTeeWeldType { get; set; }
    public double NSTeeWeldSize { get; set; }
    public WeldedShapeWeldType FSTeeWeldType { get; set; }
    public double FSTeeWeldSize { get; set; }
    public WeldedShapeWeldType NSTeeFlangeWeldType { get; set; }
    public double NSTeeFlangeWeldSize { get; set; }
    public WeldedShapeWeldType FSTeeFlangeWeldType { get; set; }
    public double FSTeeFlangeWeldSize { get; set; }
    public WeldedShapeWeldType TopFlangeWeldType { get; set; }
    public double TopFlangeWeldSize { get; set; }
    public WeldedShapeWeldType BtmFlangeWeldType { get; set; }
    public double BtmFlangeWeldSize { get; set; }
}

public class BeadedFlatShape : Shape
{
    public double WeightPerUnitFoot { get; set; }
    public double Depth { get; set; }
    public double Leg { get; set; }
    public double WebThickness { get; set; }
    public double ToeThickness { get; set; }
    public double SingleGage { get; set; }
    public double DoubleGage1 { get; set; }
    public double DoubleGage2 { get; set; }
}

public class ClevisShape : Shape
{
    public double Number { get; set; }
    public double Weight { get; set; }
    public double MaxTapDiameter { get; set; }
    public double MaxPinDiameter { get; set; }
    public double TapThreadLength { get; set; }
    public double PinOutsideDiameter { get; set; }
    public double JawCenterLength { get; set; }
    public double Width { get; set; }
    public double Thickness { get; set; }
    public double Capacity { get; set; }
}

public class TurnbuckleShape : Shape
{
    public double RodDiameter { get; set; }
    public double Length { get; set; }
    public double TapThreadLength { get; set; }
    public double InsideDiameter { get; set; }
    public double OutsideDiameter { get; set; }
    public double Weight { get; set; }
    public double Capacity { get; set; }
}

public class ShapeList : List<Shape>
{
}

public class RoundBarShapeList : List<RoundBarShape>
{
}

/// <summary>The job's shape catalogue. Round bars are listed apart from the other shapes.</summary>
public class MaterialFile
{
    public List<Shape> Shapes { get; } = new();

    public static MaterialFile Get() => Database.Job.Current!.MaterialFile;

    public Shape Find(string sectionSize) =>
        Shapes.FirstOrDefault(s => string.Equals(s.SectionSize, sectionSize, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidValueException($"Section size '{sectionSize}' is not in the material file.");

    public ShapeList AllShapes()
    {
        var list = new ShapeList();
        list.AddRange(Shapes.Where(s => s is not RoundBarShape));
        return list;
    }

    public RoundBarShapeList AllRoundBars()
    {
        var list = new RoundBarShapeList();
        list.AddRange(Shapes.OfType<RoundBarShape>());
        return list;
    }
}
