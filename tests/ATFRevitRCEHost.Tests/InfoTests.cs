/*
 * Each test writes a sample document with Sample.Write into a fresh fixture folder and asks the
 * host, through the shared gRPC client, to write an XML file about it. The result is read back
 * with LINQ to XML. Several assertions join attribute values in document order, so they depend on
 * the order in which the host writes attributes and elements. GetCoordinates alone works on the
 * currently open document, so that test opens the file first and closes it before checking the
 * failure.
 */
using System.Xml.Linq;
using Grpc.Core;
using GrpcConnectors.Generated;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>Information files about documents.</summary>
[Collection("Host")]
public class InfoTests(HostFixture fixture)
{
    /// <summary>
    /// Builds the two-string argument used by the calls that take a document path and an output
    /// path.
    /// </summary>
    private static StringStringArg Args(string value1, string value2) => new() { Value1 = value1, Value2 = value2 };

    [Fact]
    public void CaptureInfo_WritesTheDocumentsFacts_3DViews_AndLinks()
    {
        var folder = fixture.NewFolder();
        // The link points at a path that does not exist, and the third Sample.Write argument
        // becomes the Units attribute.
        var file = Sample.Write(Path.Combine(folder, "facts.rvt"), Sample.Elements +
            """<Element Id="20" Class="RevitLinkType" Name="Gone.rvt" Path="/nowhere/Gone.rvt"/>""", "Imperial");
        var info = Path.Combine(folder, "info.xml");

        fixture.Client.CaptureInfo(Args(file, info));

        var root = XElement.Load(info);
        Assert.Equal(new[] { file, "facts", "Project", "Imperial", "8" },
            new[] { "Path", "Title", "Kind", "Units", "Elements" }.Select(a => (string)root.Attribute(a)!));
        Assert.Equal("{3D}", (string)Assert.Single(root.Elements("View3D")).Attribute("Name")!);
        // The link's attribute values, joined, are its name and the status NotFound.
        Assert.Equal("Gone.rvt NotFound", string.Join(" ", Assert.Single(root.Elements("Link")).Attributes().Select(a => a.Value)));
    }

    [Fact]
    public void CaptureViewInfo_WritesTheViewsWhoseNameHoldsTheFilter_OrAllForNone()
    {
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "views.rvt"));
        var info = Path.Combine(folder, "views.xml");

        // The filter "3d" matches the view named {3D}, so the name match ignores case and only
        // that view is written.
        fixture.Client.CaptureViewInfo(new StringStringStringArg { Value1 = file, Value2 = "3d", Value3 = info });
        Assert.Equal("2 {3D} true false", string.Join(" ", Assert.Single(XElement.Load(info).Elements("View")).Attributes().Select(a => a.Value)));

        // An empty filter writes every view, in the order given, into the same info file.
        fixture.Client.CaptureViewInfo(new StringStringStringArg { Value1 = file, Value2 = "", Value3 = info });
        Assert.Equal(new[] { "{3D}", "Template", "Level 1" }, XElement.Load(info).Elements("View").Select(v => (string)v.Attribute("Name")!));
    }

    [Fact]
    public void CaptureProjectFileInfo_WritesTheProjectInformation()
    {
        var folder = fixture.NewFolder();
        var info = Path.Combine(folder, "project.xml");

        // The default sample document holds exactly one project-information parameter.
        fixture.Client.CaptureProjectFileInfo(Args(Sample.Write(Path.Combine(folder, "project.rvt")), info));

        Assert.Equal("Project Name Office", string.Join(" ", Assert.Single(XElement.Load(info).Elements("Parameter")).Attributes().Select(a => a.Value)));
    }

    [Fact]
    public void GetCoordinates_WritesTheCurrentDocumentsPositionAndSite_AndFailsWithNoneOpen()
    {
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "site.rvt"));
        var coordinates = Path.Combine(folder, "coordinates.xml");
        var properties = Path.Combine(folder, "properties.xml");

        fixture.Client.OpenRevitFile(new StringArg { Value = file });
        // No document path is passed; both files describe the document opened above.
        fixture.Client.GetCoordinates(Args(coordinates, properties));

        var root = XElement.Load(coordinates);
        Assert.Equal("10 20 3 0.5", string.Join(" ", root.Element("ProjectPosition")!.Attributes().Select(a => a.Value)));
        Assert.Equal("51.5 -0.12 London", string.Join(" ", root.Element("Site")!.Attributes().Select(a => a.Value)));
        Assert.Single(XElement.Load(properties).Elements("Parameter"));

        fixture.Client.CloseRevitFile(new StringArg { Value = file });
        // With no document open, the same call fails with an RpcException.
        Assert.Throws<RpcException>(() => fixture.Client.GetCoordinates(Args(coordinates, properties)));
    }

    [Fact]
    public void GetParameters_WritesEachCategoryWithItsParameterNames()
    {
        var folder = fixture.NewFolder();
        // Element 12 adds Width to Walls, which already had Comments and Mark from the sample
        // elements.
        var file = Sample.Write(Path.Combine(folder, "parameters.rvt"), Sample.Elements + """<Element Id="12" Category="Walls" Name="Curtain"><Parameter Name="Width" Value="2"/></Element>""");
        var xml = Path.Combine(folder, "parameters.xml");

        // Here the output path comes first and the document second, the reverse of CaptureInfo.
        fixture.Client.GetParameters(Args(xml, file));

        // Each category lists each parameter name once; in this case the names come out in
        // alphabetical order.
        Assert.Equal(new[] { "Doors: Mark", "Walls: Comments Mark Width" }, XElement.Load(xml).Elements("Category")
            .Select(c => c.Attribute("Name")!.Value + ": " + string.Join(" ", c.Elements("Parameter").Select(p => p.Attribute("Name")!.Value))));
    }
}
