/*
 * Exercises the host's document calls through the shared client: opening plain and zipped files,
 * saving, closing, loading links, making 3D views and images, and reporting progress. Results are
 * read back from saved XML documents or from files the host writes on request.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Grpc.Core;
using GrpcConnectors.Generated;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>Opening, saving and closing documents; links; 3D views and images; progress.</summary>
[Collection("Host")]
public class DocumentTests(HostFixture fixture)
{
    /// <summary>
    /// Wraps a single path or name in the request type most calls take.
    /// </summary>
    private static StringArg Arg(string value) => new() { Value = value };

    /// <summary>
    /// Element ids in document order, so comparing two files also compares their order.
    /// </summary>
    private static IEnumerable<string> Ids(string file) => XElement.Load(file).Elements("Element").Select(e => (string)e.Attribute("Id")!);

    [Fact]
    public void SaveRevitFile_WritesADocumentThatOpensWithTheSameElements()
    {
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "office.rvt"));
        var saved = Path.Combine(folder, "saved.rvt");

        fixture.Client.OpenRevitFile(Arg(file));
        // Saved under a new name; the first document is closed before the copy is opened from its
        // own file.
        fixture.Client.SaveRevitFile(new StringStringArg { Value1 = file, Value2 = saved });
        fixture.Client.CloseRevitFile(Arg(file));
        fixture.Client.OpenRevitFile(Arg(saved));

        Assert.Equal(Ids(file), Ids(saved));
        var views = Path.Combine(folder, "views.txt");
        fixture.Client.Available3DViews(new StringStringArg { Value1 = saved, Value2 = views });
        // The sample holds two View3D elements, but the one marked as a template is expected to be
        // left out.
        Assert.Equal(new[] { "{3D}" }, File.ReadAllLines(views));
    }

    [Fact]
    public void OpenRevitFile_OfAZip_OpensAnExtractedCopy_ThatCloseRevitFileRemoves()
    {
        var folder = fixture.NewFolder();
        var zip = Path.Combine(folder, "package.zip");
        // The archive holds a text entry ahead of the model, so the host must find the model
        // rather than take the first entry.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("readme.txt");
            using var writer = new StreamWriter(archive.CreateEntry("model.rvt").Open());
            writer.Write(File.ReadAllText(Sample.Write(Path.Combine(folder, "model.rvt"))));
        }
        var info = Path.Combine(folder, "info.xml");

        fixture.Client.OpenRevitFile(Arg(zip));
        fixture.Client.CaptureInfo(new StringStringArg { Value1 = zip, Value2 = info });
        // CaptureInfo reports the path actually opened, which must differ from the model written
        // next to the zip.
        var extracted = (string)XElement.Load(info).Attribute("Path")!;
        Assert.NotEqual(Path.Combine(folder, "model.rvt"), extracted);
        Assert.True(File.Exists(extracted));

        fixture.Client.CloseRevitFile(Arg(zip));
        // Closing removes the whole folder the copy was extracted to.
        Assert.False(Directory.Exists(Path.GetDirectoryName(extracted)));
    }

    [Fact]
    public void OpenRevitFile_OfAMissingFile_FailsNamingIt_AndTheHostGoesOn()
    {
        var missing = Path.Combine(fixture.NewFolder(), "missing.rvt");

        var error = Assert.Throws<RpcException>(() => fixture.Client.OpenRevitFile(Arg(missing)));

        Assert.Contains(missing, error.Status.Detail);
        // The host still answers after the failed open.
        fixture.Client.Ping(new VoidArg());
    }

    [Fact]
    public void OpenRevitFile_LoadsACloudDriveLinkFromTheHomeFolder_AndWarnsOfOneFoundNowhere()
    {
        var models = Directory.CreateDirectory(Path.Combine(fixture.Home, "ACCDocs", "Project", "Models")).FullName;
        Sample.Write(Path.Combine(models, "Structure.rvt"), """<Element Id="5" Category="Columns" Name="Column"/>""");
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "linked.rvt"), Sample.Elements + """
            <Element Id="20" Class="RevitLinkType" Name="Structure.rvt" Path="Autodesk Docs://Project/Models/Structure.rvt"/>
            <Element Id="21" Class="RevitLinkType" Name="Missing.rvt" Path="BIM 360://Project/Models/Missing.rvt"/>
            """);
        var info = Path.Combine(folder, "info.xml");
        // Called once beforehand so the later call is read as the output of the open alone.
        fixture.PingOutput();

        fixture.Client.OpenRevitFile(Arg(file));

        // Only the link found nowhere gives a warning.
        Assert.Single(fixture.PingOutput(), l => l.Contains("<Warning>"));
        fixture.Client.CaptureInfo(new StringStringArg { Value1 = file, Value2 = info });
        var links = XElement.Load(info).Elements("Link").ToDictionary(l => (string)l.Attribute("Name")!, l => (string)l.Attribute("Status")!);
        Assert.Equal("Loaded", links["Structure.rvt"]);
        Assert.NotEqual("Loaded", links["Missing.rvt"]);
    }

    [Fact]
    public void Create3DView_AddsAViewOfTheNamedOrFirst3DType_ThatAvailable3DViewsLists()
    {
        var folder = fixture.NewFolder();
        // The first view type in the file is a floor plan, so falling back to the first 3D type
        // must skip it and land on id 1.
        var file = Sample.Write(Path.Combine(folder, "views.rvt"),
            """<Element Id="5" Class="ViewFamilyType" Name="Plan" ViewFamily="FloorPlan"/>""" + Sample.Elements +
            """<Element Id="6" Class="ViewFamilyType" Name="Walkthrough" ViewFamily="ThreeDimensional"/>""");
        var views = Path.Combine(folder, "views.txt");
        var saved = Path.Combine(folder, "saved.rvt");

        fixture.Client.OpenRevitFile(Arg(file));
        fixture.Client.Create3DView(new StringStringArg { Value1 = "Review", Value2 = "Walkthrough" });
        fixture.Client.Create3DView(new StringStringArg { Value1 = "Default", Value2 = "No such type" });
        // Views are made in the open document and listed after {3D} in the order made.
        fixture.Client.Available3DViews(new StringStringArg { Value1 = file, Value2 = views });

        Assert.Equal(new[] { "{3D}", "Review", "Default" }, File.ReadAllLines(views));
        fixture.Client.SaveRevitFile(new StringStringArg { Value1 = file, Value2 = saved });
        // Only views made here carry a TypeId, as the sample elements have none.
        var typeOf = XElement.Load(saved).Elements("Element").Where(e => e.Attribute("TypeId") != null)
            .ToDictionary(e => (string)e.Attribute("Name")!, e => (string)e.Attribute("TypeId")!);
        Assert.Equal("6", typeOf["Review"]);
        Assert.Equal("1", typeOf["Default"]);
    }

    [Fact]
    public void CreateImage_WritesAPngOfANamedView_AndFailsForAnUnknownOne()
    {
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "image.rvt"));
        var image = Path.Combine(folder, "view.png");

        fixture.Client.CreateImage(new StringStringStringArg { Value1 = file, Value2 = "Level 1", Value3 = image });

        // 137, 80, 78, 71 begin the PNG signature; the path is handed to CreateImage without an
        // OpenRevitFile call first.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(image).Take(4));
        Assert.Throws<RpcException>(() => fixture.Client.CreateImage(new StringStringStringArg { Value1 = file, Value2 = "Nope", Value3 = image }));
    }

    [Fact]
    public void Progress_OfOpeningADocument_ReachesPing_AfterSetBrokerProcessId()
    {
        var file = Sample.Write(Path.Combine(fixture.NewFolder(), "progress.rvt"));
        // The broker pid is the test process's own; once it is set, open progress is expected
        // among Ping's output lines.
        fixture.Client.SetBrokerProcessId(new IntArg { Value = Environment.ProcessId });
        fixture.PingOutput();

        fixture.Client.OpenRevitFile(Arg(file));

        var output = fixture.PingOutput();
        Assert.Contains("Open progress.rvt", output);
        Assert.Contains("Loading elements", output);
    }
}
