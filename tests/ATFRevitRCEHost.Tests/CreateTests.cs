/*
 * Drives the running host through its client to build documents, families and IFC files from files
 * written on the spot, then reads the results back, documents as XML and IFC output as text. Each
 * test works in a fresh folder from the shared fixture.
 */
using System.Xml.Linq;
using ATFRevitGrpcInterface;
using Atfz;
using Grpc.Core;
using GrpcConnectors.Generated;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>Documents, families and IFC files made from exchange files.</summary>
[Collection("Host")]
public class CreateTests(HostFixture fixture)
{
    /// <summary>
    /// One value for the whole class, so every shape these tests mark carries the same data id that
    /// the assertions look for.
    /// </summary>
    private static readonly string Marker = Guid.NewGuid().ToString();

    private static string WriteAtfz(string path, params string[] names)
    {
        // Ids start at 100 in the order given, so "Wall A" and "Wall B" become objects 100 and
        // 101, both in document "office" and category Walls.
        AtfzFile.Write(path, names.Select((name, i) => new AtfzObject { Id = (100 + i).ToString(), Document = "office", Name = name, Category = "Walls" }));
        return path;
    }

    /// <summary>
    /// DirectShape elements in document order; the name orders asserted below rely on that order.
    /// </summary>
    private static List<XElement> Shapes(string file) => XElement.Load(file).Elements("Element").Where(e => (string?)e.Attribute("Class") == "DirectShape").ToList();

    [Fact]
    public void CreateRvtFile_MakesMarkedDirectShapes_PerObjectOrSingle_InTheAskedUnits()
    {
        var folder = fixture.NewFolder();
        var atfz = WriteAtfz(Path.Combine(folder, "objects.atfz"), "Wall A", "Wall B");
        var template = Sample.Write(Path.Combine(folder, "template.rte"), """<Element Id="7" Category="Grids" Name="Grid 1"/>""");
        var perObject = Path.Combine(folder, "perobject.rvt");
        var single = Path.Combine(folder, "single.rvt");

        // With no creation mode set, this call is expected to give one shape per object; the
        // second asks for a single shape and starts from a template.
        fixture.Client.CreateRvtFile(new CreateRvtFileArg { RevitFileName = perObject, AtfzFileName = atfz, UseMetricUnits = true, MarkerGuid = Marker });
        fixture.Client.CreateRvtFile(new CreateRvtFileArg
        {
            RevitFileName = single, AtfzFileName = atfz, TemplateFileName = template, UseMetricUnits = false,
            DirectShapeCreationMode = DirectShapeCreationModeType.Single, MarkerGuid = Marker,
        });

        var shapes = Shapes(perObject);
        Assert.Equal(new[] { "Wall A", "Wall B" }, shapes.Select(s => (string)s.Attribute("Name")!));
        Assert.All(shapes, s => Assert.Equal(("Walls", "ATFRevitRCEHost", Marker),
            ((string)s.Attribute("Category")!, (string)s.Attribute("ApplicationId")!, (string)s.Attribute("ApplicationDataId")!)));
        Assert.Equal("Metric", (string)XElement.Load(perObject).Attribute("Units")!);
        Assert.Equal(Marker, (string)Assert.Single(Shapes(single)).Attribute("ApplicationDataId")!);
        Assert.Equal("Imperial", (string)XElement.Load(single).Attribute("Units")!);
        // The template's grid survives in the document built from it.
        Assert.Contains(XElement.Load(single).Elements("Element"), e => (string?)e.Attribute("Name") == "Grid 1");
    }

    [Fact]
    public void UpdateRvtFile_ReplacesTheShapesOfTheMarker_AndLeavesTheRest()
    {
        var folder = fixture.NewFolder();
        // A shape under another marker, which the update must keep.
        var template = Sample.Write(Path.Combine(folder, "template.rte"), """
            <Element Id="7" Category="Grids" Name="Grid 1"/>
            <Element Id="8" Class="DirectShape" Category="Walls" Name="Other" ApplicationDataId="another marker"/>
            """);
        var rvt = Path.Combine(folder, "model.rvt");
        fixture.Client.CreateRvtFile(new CreateRvtFileArg
        {
            RevitFileName = rvt, AtfzFileName = WriteAtfz(Path.Combine(folder, "first.atfz"), "Wall A", "Wall B"),
            TemplateFileName = template, UseMetricUnits = true, MarkerGuid = Marker,
        });

        fixture.Client.UpdateRvtFile(new UpdateRvtFileArg { RevitFileName = rvt, AtfzFileName = WriteAtfz(Path.Combine(folder, "second.atfz"), "Wall C"), MarkerGuid = Marker });

        // Wall A and Wall B, the marker's shapes, are gone; the other marker's shape stays ahead
        // of the new one.
        Assert.Equal(new[] { "Other", "Wall C" }, Shapes(rvt).Select(s => (string)s.Attribute("Name")!));
        Assert.Contains(XElement.Load(rvt).Elements("Element"), e => (string?)e.Attribute("Name") == "Grid 1");
    }

    [Fact]
    public void CreateRfaFile_SavesAFamilyHoldingTheImportedShapes()
    {
        var folder = fixture.NewFolder();
        var obj = Path.Combine(folder, "part.obj");
        // Three vertices, then object Base with two faces and object Top with one, which the
        // family should report as "Base 2" and "Top 1".
        File.WriteAllText(obj, "v 0 0 0\nv 1 0 0\nv 0 1 0\no Base\nf 1 2 3\nf 1 3 2\no Top\nf 1 2 3\n");
        var options = Path.Combine(folder, "options.txt");
        // The options file points at a family template written with no elements.
        File.WriteAllText(options, "FamilyTemplate=" + Sample.Write(Path.Combine(folder, "generic.rft"), "") + "\n");
        var rfa = Path.Combine(folder, "part.rfa");

        fixture.Client.CreateRfaFile(new CreateRfaFileArg { OutputFileName = rfa, CadFileName = obj, OptionsFileName = options, MetricUnits = true });

        Assert.Equal("true", (string)XElement.Load(rfa).Attribute("Family")!);
        Assert.Equal(new[] { "Base 2", "Top 1" }, Assert.Single(Shapes(rfa)).Elements("Shape")
            .Select(s => $"{s.Attribute("Name")!.Value} {s.Attribute("Faces")!.Value}"));
    }

    [Fact]
    public void CreateIfcFile_WritesTheNamedVersion_WithAProxyEachObject_AndFailsForAnUnknownOne()
    {
        var folder = fixture.NewFolder();
        var atfz = WriteAtfz(Path.Combine(folder, "objects.atfz"), "Wall A", "Wall B");
        var options = Path.Combine(folder, "options.txt");
        var ifc = Path.Combine(folder, "model.ifc");

        // The second name is lower case, yet the schema line must name it in upper case.
        foreach (var version in new[] { "IFC2X3", "ifc4x3" })
        {
            File.WriteAllText(options, "IfcVersion=" + version);
            fixture.Client.CreateIfcFile(new StringStringStringArg { Value1 = atfz, Value2 = ifc, Value3 = options });

            var text = File.ReadAllText(ifc);
            Assert.Contains($"FILE_SCHEMA(('{version.ToUpperInvariant()}'))", text);
            // Split at quotes, piece 3 is the second quoted value on a proxy line, expected to be
            // each object's name in order.
            Assert.Equal(new[] { "Wall A", "Wall B" }, text.Split('\n').Where(l => l.Contains("IFCBUILDINGELEMENTPROXY")).Select(l => l.Split('\'')[3]));
        }
        // An unknown version must fail the call, with the same input and output paths as before.
        File.WriteAllText(options, "IfcVersion=IFC9");
        Assert.Throws<RpcException>(() => fixture.Client.CreateIfcFile(new StringStringStringArg { Value1 = atfz, Value2 = ifc, Value3 = options }));
    }
}
