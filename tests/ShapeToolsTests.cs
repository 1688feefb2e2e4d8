/*
 * Builds in-memory SDS2 jobs, opens them through the shared fixture, and calls the shape and grade
 * tools over MCP, comparing the JSON with the objects that were put in. Fill and AssertMirrors
 * work as a pair: Fill gives every writable double and every structural value a distinct number
 * from one running counter, so AssertMirrors can catch a value returned under the wrong name.
 * Catalogue holds one shape per family, with all four cruciform kinds, plus a default-grade
 * structural block wherever the family has one. The tests cover single and batch property lookups,
 * shape listing with sorting and de-duplication, grade lists per family, and the dropping of
 * non-finite numbers.
 */
using System.Text.Json;
using DesignData.SDS2.Setup;
using Xunit;
using SeismicHole = DesignData.SDS2.Setup.SeismicAccessHoleType;
using WeldType = DesignData.SDS2.Setup.WeldedShapeWeldType;

namespace sds2_mcp.Tests;

[Collection("server")]
public class ShapeToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Wraps a number as a structural value with only UsedValue set, for property records built by
    /// hand.
    /// </summary>
    private static StructuralPropertyValue V(double value) => new() { UsedValue = value };

    /// <summary>Gives every number of a catalogue object a value of its own.</summary>
    private static void Fill(object item, ref double next)
    {
        // All public properties are visited by reflection. The counter is passed by ref so later
        // calls carry on the sequence: with next at 1, a shape with three doubles gets 1, 2 and 3
        // and hands back 4.
        foreach (var property in item.GetType().GetProperties())
        {
            // Read-only doubles are skipped. Structural values are changed in place through their
            // getter, so a null one fails the pattern and is left alone.
            if (property.PropertyType == typeof(double) && property.CanWrite) property.SetValue(item, next++);
            else if (property.GetValue(item) is StructuralPropertyValue value) value.UsedValue = next++;
        }
    }

    /// <summary>Every number of the catalogue object comes back under its own name.</summary>
    private static void AssertMirrors(object item, JsonElement json)
    {
        foreach (var property in item.GetType().GetProperties())
        {
            // Only doubles and structural values are compared. Strings, enums and nested objects
            // give null here and are checked by explicit asserts in the tests.
            double? expected = property.GetValue(item) switch { double d => d, StructuralPropertyValue v => v.UsedValue, _ => null };
            // The clevis record names its Number ClevisNumber.
            string name = property.Name == "Number" ? "ClevisNumber" : property.Name;
            // The JSON name is the camel-case property name, for example WeightPerUnitFoot becomes
            // weightPerUnitFoot. Exact equality holds because the filled numbers are small whole
            // values.
            if (expected != null)
                Assert.True(json.TryGetProperty(JsonNamingPolicy.CamelCase.ConvertName(name), out var actual) && actual.GetDouble() == expected, $"{name} of {item.GetType().Name}");
        }
    }

    /// <summary>
    /// A catalogue with a section of every family (and of each cruciform kind), every number its
    /// own, and structural properties for the default grade where the family has them.
    /// </summary>
    private static DesignData.SDS2.Database.Job Catalogue()
    {
        // The angle is kept in a variable so the joist can reference it as its top chord. The
        // joist test then expects topChordSectionSize to be L4X4X1/2.
        var chord = new AngleShape { SectionSize = "L4X4X1/2" };
        // The catalogue holds twenty-two shapes. GetShapes later expects 23 after one more wide
        // flange is added.
        Shape[] shapes =
        [
            new WideFlangeShape { SectionSize = "W12X26", SeismicAccessHole = SeismicHole.B },
            new SFlangeShape { SectionSize = "S8X18.4" },
            new ChannelShape { SectionSize = "C10X15.3" },
            new WTeeShape { SectionSize = "WT6X13" },
            new STeeShape { SectionSize = "ST6X12.5" },
            chord,
            new TubeShape { SectionSize = "HSS6X4X1/4" },
            new PipeShape { SectionSize = "PIPE4STD" },
            new RoundBarShape { SectionSize = "ROUND1" },
            new WeldedWideFlangeShape { SectionSize = "WWF24X100", TopFlangeNearSideWeldType = WeldType.DoubleBevelGroove },
            new WeldedBoxShape { SectionSize = "BOX20X20", BtmFlangeWeldType = WeldType.Fillet },
            new JoistShape { SectionSize = "18LH05", JoistType = JoistType.LH, TopChordShape = chord },
            new RailShape { SectionSize = "CR135" },
            new ColdFormedChannelShape { SectionSize = "8CS2.5X059" },
            new ColdFormedZShape { SectionSize = "8ZS2.5X070" },
            new WFWTCruciformShape { SectionSize = "X-WFWT", WideFlangeSectionSize = "W12X26", FSTeeWeldType = WeldType.SingleBevelGroove },
            new WFPLCruciformShape { SectionSize = "X-WFPL" },
            new PLWTCruciformShape { SectionSize = "X-PLWT", NSTeeSectionSize = "WT6X13" },
            new PLCruciformShape { SectionSize = "X-PL" },
            new BeadedFlatShape { SectionSize = "FLAT3X1/4" },
            new ClevisShape { SectionSize = "CLEVIS3" },
            new TurnbuckleShape { SectionSize = "TB1" },
        ];
        var job = new DesignData.SDS2.Database.Job { Name = "shapes" };
        // The counter is never reset, so no number repeats across shapes and their structural
        // blocks.
        double next = 1;
        foreach (var shape in shapes)
        {
            // Setting these on every shape lets the loop in the first test check them for each
            // family.
            shape.IsAvailable = true;
            shape.SourceReference = "AISC 16";
            Fill(shape, ref next);
            // A family has structural properties only if it has a GetStructuralProperties method.
            // Its return type is created, filled and stored under the empty key, the default
            // grade. Families without the method get no block, which matches the null entries in
            // the expected table.
            if (shape.GetType().GetMethod("GetStructuralProperties")?.ReturnType is { } type)
            {
                object properties = Activator.CreateInstance(type)!;
                Fill(properties, ref next);
                shape.StructuralProperties[""] = properties;
            }
            job.MaterialFile.Shapes.Add(shape);
        }
        return job;
    }

    [Fact]
    public async Task GetShapeProperties_builds_the_record_of_every_family()
    {
        var job = Catalogue();
        // The job must be opened before any tool call so the tools read this catalogue.
        McpServerFixture.Open(job);
        (string Section, string Type, string? Structural)[] expected =
        [
            ("W12X26", "wideFlange", "common"), ("S8X18.4", "sFlange", "common"), ("C10X15.3", "channel", "channelTee"),
            ("WT6X13", "wTee", "channelTee"), ("ST6X12.5", "sTee", "channelTee"), ("L4X4X1/2", "angle", "full"),
            ("HSS6X4X1/4", "tube", "tube"), ("PIPE4STD", "pipe", "tube"), ("ROUND1", "roundBar", null),
            ("WWF24X100", "weldedWideFlange", "common"), ("BOX20X20", "weldedBox", "common"), ("18LH05", "joist", "joist"),
            ("CR135", "rail", null), ("8CS2.5X059", "coldFormedChannel", "channelTee"), ("8ZS2.5X070", "coldFormedZ", "channelTee"),
            ("X-WFWT", "cruciform", "channelTee"), ("X-WFPL", "cruciform", "channelTee"), ("X-PLWT", "cruciform", "channelTee"),
            ("X-PL", "cruciform", "channelTee"), ("FLAT3X1/4", "beadedFlat", null), ("CLEVIS3", "clevis", null), ("TB1", "turnbuckle", null),
        ];
        // Results are kept by section so family-specific fields can be checked after the loop.
        var results = new Dictionary<string, JsonElement>();
        foreach (var (section, type, structural) in expected)
        {
            var json = results[section] = await server.CallJsonAsync("GetShapeProperties", new { sectionSize = section });
            Shape shape = job.MaterialFile.Find(section);
            Assert.Equal(type, json.GetProperty("$type").GetString());
            // The family is the $type with its first letter raised, for example wideFlange becomes
            // WideFlange. All four cruciform kinds share cruciform and Cruciform.
            Assert.Equal(char.ToUpperInvariant(type[0]) + type[1..], json.GetProperty("family").GetString());
            // Every shape was given availability true and the reference AISC 16 in Catalogue.
            Assert.Equal((section, true, "AISC 16"), (json.GetProperty("sectionSize").GetString(), json.GetProperty("isAvailable").GetBoolean(), json.GetProperty("sourceReference").GetString()));
            AssertMirrors(shape, json);
            // A null comes back as no field.
            Assert.Equal(structural != null, json.TryGetProperty("structuralProperties", out var block));
            if (structural == null) continue;
            // The block's own $type names the kind of structural record. For example, both tube
            // and pipe come back as tube.
            Assert.Equal(structural, block.GetProperty("$type").GetString());
            AssertMirrors(shape.StructuralProperties[""], block);
        }

        // Enum values come back as their member names in strings.
        Assert.Equal("B", results["W12X26"].GetProperty("seismicAccessHole").GetString());
        Assert.Equal("DoubleBevelGroove", results["WWF24X100"].GetProperty("topFlangeNearSideWeldType").GetString());
        Assert.Equal("Fillet", results["BOX20X20"].GetProperty("btmFlangeWeldType").GetString());
        var joist = results["18LH05"];
        // No shoe shape was set, so shoeSectionSize is null and is left out of the JSON.
        Assert.Equal(("LH", "L4X4X1/2", false), (joist.GetProperty("joistType").GetString(), joist.GetProperty("topChordSectionSize").GetString(), joist.TryGetProperty("shoeSectionSize", out _)));
        // Each cruciform kind fills its own fields, and leaves the others null.
        var wfwt = results["X-WFWT"];
        Assert.Equal(("WFWT", "W12X26", "SingleBevelGroove", false), (wfwt.GetProperty("subType").GetString(), wfwt.GetProperty("wideFlangeSectionSize").GetString(), wfwt.GetProperty("fsTeeWeldType").GetString(), wfwt.TryGetProperty("depth", out _)));
        var plwt = results["X-PLWT"];
        Assert.Equal(("PLWT", "WT6X13", false), (plwt.GetProperty("subType").GetString(), plwt.GetProperty("nsTeeSectionSize").GetString(), plwt.TryGetProperty("nsTeeDepth", out _)));
        Assert.Equal(("WFPL", "PL"), (results["X-WFPL"].GetProperty("subType").GetString(), results["X-PL"].GetProperty("subType").GetString()));
    }

    [Fact]
    public async Task GetShapeProperties_takes_the_grade_from_the_family_list_and_refuses_what_the_job_lacks()
    {
        var job = Catalogue();
        // The wide flange now has two blocks: the default one under the empty key and an A992 one
        // with Ix 210.
        job.MaterialFile.Find("W12X26").StructuralProperties["A992"] = new CommonStructuralProperties { Ix = V(210), Reference = "A992 table" };
        // A grade is known only if it is in the list for the shape's family. The wide flange uses
        // the rolled-section list and the angle uses the angle list, as the grade-list test also
        // shows.
        job.Setup.RolledSectionSteelGrades.Add(new SteelGrade { Name = "A992" });
        job.Setup.AngleShapeSteelGrades.Add(new SteelGrade { Name = "A36" });
        McpServerFixture.Open(job);

        // The section and grade are given in lower case, and both still resolve.
        var graded = (await server.CallJsonAsync("GetShapeProperties", new { sectionSize = "w12x26", gradeName = "a992" })).GetProperty("structuralProperties");
        Assert.Equal((210, "A992 table"), (graded.GetProperty("ix").GetDouble(), graded.GetProperty("reference").GetString()));
        // The angle's grade, with no properties held for it: no structural block.
        var angle = await server.CallJsonAsync("GetShapeProperties", new { sectionSize = "L4X4X1/2", gradeName = "A36" });
        // The angle still has its default block, yet none is returned, so a named grade does not
        // fall back to the empty key.
        Assert.False(angle.TryGetProperty("structuralProperties", out _));

        // A grade of another family's list is not the wide flange's.
        Assert.Contains("Could not find grade for A36", await server.CallErrorAsync("GetShapeProperties", new { sectionSize = "W12X26", gradeName = "A36" }));
        Assert.Contains("Could not find shape for W99X999", await server.CallErrorAsync("GetShapeProperties", new { sectionSize = "W99X999" }));
        // A section made only of whitespace is refused as missing.
        Assert.Contains("sectionSize is required.", await server.CallErrorAsync("GetShapeProperties", new { sectionSize = " " }));
    }

    [Fact]
    public async Task A_dimension_that_is_not_finite_comes_back_null()
    {
        var job = new DesignData.SDS2.Database.Job { Name = "not finite" };
        // NaN and infinity should be dropped while zero and ordinary values are kept, which tells
        // the finiteness rule apart from a test for zero.
        var shape = new WideFlangeShape { SectionSize = "W8X10", Depth = 7.89, FlangeBevel = double.NaN, K1 = double.PositiveInfinity, Radius = 0 };
        // The same rule applies inside the structural block: Ix is dropped and Area is kept.
        shape.StructuralProperties[""] = new CommonStructuralProperties { Ix = V(double.NaN), Area = V(2.96) };
        job.MaterialFile.Shapes.Add(shape);
        // Cruciform dimensions are copied in their subtype's branch, apart from the others.
        job.MaterialFile.Shapes.Add(new PLCruciformShape { SectionSize = "SPLICE1", Depth = double.NaN, WebThickness = 0.5 });
        McpServerFixture.Open(job);

        var cruciform = await server.CallJsonAsync("GetShapeProperties", new { sectionSize = "SPLICE1" });
        // Depth was NaN, so it is left out, while the finite web thickness beside it comes back.
        Assert.False(cruciform.TryGetProperty("depth", out _));
        Assert.Equal(0.5, cruciform.GetProperty("webThickness").GetDouble());
        var json = await server.CallJsonAsync("GetShapeProperties", new { sectionSize = "W8X10" });

        Assert.Equal(7.89, json.GetProperty("depth").GetDouble());
        Assert.Equal(0, json.GetProperty("radius").GetDouble());
        Assert.False(json.TryGetProperty("flangeBevel", out _));
        Assert.False(json.TryGetProperty("k1", out _));
        Assert.False(json.GetProperty("structuralProperties").TryGetProperty("ix", out _));
        Assert.Equal(2.96, json.GetProperty("structuralProperties").GetProperty("area").GetDouble());
    }

    [Fact]
    public async Task GetShapes_stores_a_family_or_every_shape_sorted_by_size()
    {
        var job = Catalogue();
        // This shape sorts after W12X26 and carries its own weight and reference so its entry can
        // be told apart.
        job.MaterialFile.Shapes.Add(new WideFlangeShape { SectionSize = "W8X10", WeightPerUnitFoot = 10, SourceReference = "AISC 15" });
        // A repeat within the family, told apart only by case, is listed once.
        job.MaterialFile.Shapes.Add(new WideFlangeShape { SectionSize = "w8x10", WeightPerUnitFoot = 99 });
        McpServerFixture.Open(job);

        // previewCount 1 previews only the first sorted entry, while count and the stored list
        // cover every entry.
        var wideFlanges = await server.CallJsonAsync("GetShapes", new { family = "WideFlange", previewCount = 1 });
        // Two entries, W12X26 and W8X10: the repeat that differs only by case is dropped.
        Assert.Equal(2, wideFlanges.GetProperty("count").GetInt32());
        Assert.Equal("W12X26", wideFlanges.GetProperty("previewEntries").EnumerateArray().Single().GetProperty("sectionSize").GetString());
        var entries = (await server.PayloadAsync(wideFlanges.GetProperty("resourceUri").GetString()!)).EnumerateArray().ToList();
        // W12X26 comes before W8X10 because sorting compares characters ('1' before '8'), not
        // section sizes as numbers.
        Assert.Equal(["W12X26", "W8X10"], entries.Select(e => e.GetProperty("sectionSize").GetString()));
        // Weight 10 shows the first-added W8X10 is kept over the repeat with weight 99.
        // isAvailable is false because it was never set.
        Assert.Equal(("WideFlange", 10, "AISC 15", false), (entries[1].GetProperty("family").GetString(), entries[1].GetProperty("weightPerUnitFoot").GetDouble(), entries[1].GetProperty("sourceReference").GetString(), entries[1].GetProperty("isAvailable").GetBoolean()));
        Assert.Equal(((WideFlangeShape)job.MaterialFile.Find("W12X26")).WeightPerUnitFoot, entries[0].GetProperty("weightPerUnitFoot").GetDouble());

        // None (the tool text's "all") lists every shape, round bars too; a negative preview is none.
        var all = await server.CallJsonAsync("GetShapes", new { family = "None", previewCount = -1 });
        // 23 is the twenty-two catalogue shapes plus W8X10, with the case-only repeat again left
        // out.
        Assert.Equal(23, all.GetProperty("count").GetInt32());
        Assert.Empty(all.GetProperty("previewEntries").EnumerateArray());
        var every = (await server.PayloadAsync(all.GetProperty("resourceUri").GetString()!)).EnumerateArray().ToList();
        var sizes = every.Select(e => e.GetProperty("sectionSize").GetString()!).ToList();
        // The stored order must equal a case-insensitive ordinal sort of the same sizes.
        Assert.Equal(sizes.Order(StringComparer.OrdinalIgnoreCase), sizes);
        // Skip(1) leaves out the first ShapeFamily name, which the test takes to be the None used
        // above. Every other family appears, and the four cruciform kinds collapse into one after
        // Distinct.
        Assert.Equal(Enum.GetNames<ShapeFamily>().Skip(1).Order(), every.Select(e => e.GetProperty("family").GetString()).Distinct().Order());
        // Families without a weight per foot list none.
        Assert.False(every.Single(e => e.GetProperty("sectionSize").GetString() == "18LH05").TryGetProperty("weightPerUnitFoot", out _));
    }

    [Fact]
    public async Task GetShapePropertiesBatch_builds_each_listed_shape_for_the_grade()
    {
        var job = Catalogue();
        job.MaterialFile.Shapes.Add(new WideFlangeShape { SectionSize = "W8X10", Depth = 7.89 });
        job.MaterialFile.Find("W12X26").StructuralProperties["A992"] = new CommonStructuralProperties { Ix = V(210), Reference = "A992 table" };
        job.Setup.RolledSectionSteelGrades.Add(new SteelGrade { Name = "A992" });
        McpServerFixture.Open(job);
        // The batch tool takes the stored shape list by its resource URI rather than by section
        // names.
        string list = (await server.CallJsonAsync("GetShapes", new { family = "WideFlange" })).GetProperty("resourceUri").GetString()!;

        var batch = await server.CallJsonAsync("GetShapePropertiesBatch", new { shapeListResource = list, previewCount = 1, gradeName = "A992" });

        Assert.Equal(2, batch.GetProperty("count").GetInt32());
        Assert.Equal("W12X26", batch.GetProperty("previewEntries").EnumerateArray().Single().GetProperty("sectionSize").GetString());
        var stored = (await server.PayloadAsync(batch.GetProperty("resourceUri").GetString()!)).EnumerateArray().ToList();
        // Both wide flanges are rebuilt as full property records, in the list's sorted order.
        Assert.Equal(["wideFlange", "wideFlange"], stored.Select(e => e.GetProperty("$type").GetString()));
        Assert.Equal("A992 table", stored[0].GetProperty("structuralProperties").GetProperty("reference").GetString());
        // W8X10 has no structural block at all, so it has none for A992 either.
        Assert.Equal((7.89, false), (stored[1].GetProperty("depth").GetDouble(), stored[1].TryGetProperty("structuralProperties", out _)));

        // The grade is checked against the family list even when the shapes come from a stored
        // list.
        Assert.Contains("Could not find grade for A36", await server.CallErrorAsync("GetShapePropertiesBatch", new { shapeListResource = list, gradeName = "A36" }));
        // The batch's own result is a different kind of resource, so handing it back as input is
        // refused.
        Assert.Contains("Resource kind must be 'shape-list' but was 'shape-properties-list'.",
            await server.CallErrorAsync("GetShapePropertiesBatch", new { shapeListResource = batch.GetProperty("resourceUri").GetString() }));
    }

    [Fact]
    public async Task ListSteelGradesForFamily_gives_the_list_the_family_shares()
    {
        var job = new DesignData.SDS2.Database.Job { Name = "grades" };
        // Two rolled grades are added, and the tool must return them in the order they were added,
        // not sorted.
        job.Setup.RolledSectionSteelGrades.AddRange([new SteelGrade { Name = "A992", Fy = 50, Fu = 65, GradeType = "ASTM" }, new SteelGrade { Name = "A572-50", Fy = 50, Fu = 65 }]);
        job.Setup.AngleShapeSteelGrades.Add(new SteelGrade { Name = "A36", Fy = 36, Fu = 58 });
        McpServerFixture.Open(job);

        var rolled = await server.CallJsonAsync("ListSteelGradesForFamily", new { family = "WideFlange" });
        var first = rolled[0];
        Assert.Equal(("A992", 50, 65, "ASTM"), (first.GetProperty("name").GetString(), first.GetProperty("fy").GetDouble(), first.GetProperty("fu").GetDouble(), first.GetProperty("gradeType").GetString()));
        Assert.Equal(["A992", "A572-50"], rolled.EnumerateArray().Select(g => g.GetProperty("name").GetString()));
        // Cruciform shares the rolled-section list, so its JSON is identical to the wide flange's.
        Assert.Equal(rolled.GetRawText(), (await server.CallJsonAsync("ListSteelGradesForFamily", new { family = "Cruciform" })).GetRawText());
        Assert.Equal(36, (await server.CallJsonAsync("ListSteelGradesForFamily", new { family = "Angle" })).EnumerateArray().Single().GetProperty("fy").GetDouble());
        // None belongs to no grade list and gives an empty array rather than an error.
        Assert.Empty((await server.CallJsonAsync("ListSteelGradesForFamily", new { family = "None" })).EnumerateArray());
    }
}
