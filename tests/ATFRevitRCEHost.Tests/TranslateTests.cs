/*
 * Writes sample documents and calls the host's translation calls through the shared client. The
 * exchange files are read back with AtfzFile.Read, along with the plain-text logs, markup and view
 * lists. Options are passed as a text file of name-and-value lines. Excluded categories and
 * parameters are passed as files with one name per line.
 */
using System.Xml.Linq;
using Atfz;
using GrpcConnectors.Generated;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>Translating documents to exchange files.</summary>
[Collection("Host")]
public class TranslateTests(HostFixture fixture)
{
    private void Translate(string source, string atfz, string options = "", string log = "")
    {
        // With no log path given, the log goes beside the exchange file with ".log" appended,
        // which some tests read directly.
        fixture.Client.Translate(new FourStringArg { Value1 = source, Value2 = atfz, Value3 = options, Value4 = log == "" ? atfz + ".log" : log });
    }

    [Fact]
    public void Translate_WritesTheCategorizedElementsOfTheView_LinksIncluded_WithALog()
    {
        var folder = fixture.NewFolder();
        // The linked file holds one column, and the office document links to it by its full path.
        var link = Sample.Write(Path.Combine(folder, "structure.rvt"), """<Element Id="5" Category="Columns" Name="Column"/>""");
        var file = Sample.Write(Path.Combine(folder, "office.rvt"), Sample.Elements +
            $"""<Element Id="20" Class="RevitLinkType" Name="structure.rvt" Path="{link}"/>""");
        var options = Path.Combine(folder, "options.txt");
        File.WriteAllText(options, "View = {3D}\n");
        var atfz = Path.Combine(folder, "office.atfz");
        var log = Path.Combine(folder, "office.log");

        Translate(file, atfz, options, log);

        var objects = AtfzFile.Read(atfz);
        // Linked elements are written with the link's document name, after the host document's own
        // elements.
        Assert.Equal(new[] { "office 10 Basic Wall Walls", "office 11 Single Door Doors", "structure 5 Column Columns" },
            objects.Select(o => $"{o.Document} {o.Id} {o.Name} {o.Category}"));
        Assert.Equal("W1", objects[0].Parameters["Mark"]);
        // The log gives one count line per document, then the count of excluded objects.
        Assert.Equal(new[] { "office: 2 objects", "structure: 1 objects", "Excluded: 0 objects" }, File.ReadAllLines(log));
        // This second options file has no spaces around the sign and names the Template view;
        // translating with it is expected to fail.
        File.WriteAllText(options, "View=Template\n");
        Assert.ThrowsAny<Exception>(() => Translate(file, atfz, options));
    }

    [Fact]
    public void Translate_OfADocumentWithNo3DView_WalksATemporaryOne()
    {
        var folder = fixture.NewFolder();
        // The document has a 3D view family type but no 3D view.
        var file = Sample.Write(Path.Combine(folder, "noview.rvt"), """
            <Element Id="1" Class="ViewFamilyType" Name="3D View" ViewFamily="ThreeDimensional"/>
            <Element Id="10" Category="Walls" Name="Basic Wall"/>
            """);
        var atfz = Path.Combine(folder, "noview.atfz");
        var views = Path.Combine(folder, "views.txt");

        Translate(file, atfz);

        Assert.Single(AtfzFile.Read(atfz));
        fixture.Client.Available3DViews(new StringStringArg { Value1 = file, Value2 = views });
        // After translating, the file lists no 3D views, so the view walked during translation is
        // not saved into it.
        Assert.Empty(File.ReadAllLines(views));
    }

    [Fact]
    public void SetExcludedCategories_LeavesTheirElementsAndParametersOutOfTranslate()
    {
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "excluded.rvt"));
        var categories = Path.Combine(folder, "categories.txt");
        var parameters = Path.Combine(folder, "parameters.txt");
        // The categories file holds Doors and a blank line, and the parameters file names
        // Comments.
        File.WriteAllLines(categories, new[] { "Doors", "" });
        File.WriteAllLines(parameters, new[] { "Comments" });
        var atfz = Path.Combine(folder, "excluded.atfz");

        fixture.Client.SetExcludedCategories(new StringStringStringArg { Value1 = file, Value2 = categories, Value3 = parameters });
        Translate(file, atfz);

        var wall = Assert.Single(AtfzFile.Read(atfz));
        // Doors are left out, and the wall keeps Mark but loses Comments.
        Assert.Equal(new[] { "Mark" }, wall.Parameters.Keys);
        Assert.Contains("Excluded: 1 objects", File.ReadAllLines(atfz + ".log"));
    }

    [Fact]
    public void IncrementalTranslate_WritesTheChanges_OrAnswersFalseForTheSameState()
    {
        var folder = fixture.NewFolder();
        var before = Sample.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "before")).FullName, "model.rvt"));
        // Compared with the before state, the wall's Mark changes to W2 and the door is renamed,
        // with its id moved from 11 to 12.
        var after = Sample.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "after")).FullName, "model.rvt"),
            Sample.Elements.Replace("W1", "W2").Replace("Single Door", "Double Door").Replace("\"11\"", "\"12\""));
        var original = Path.Combine(folder, "original.atfz");
        var markup = Path.Combine(folder, "markup.txt");
        var full = Path.Combine(folder, "full.atfz");
        var changed = Path.Combine(folder, "changed.atfz");
        Translate(before, original);

        // Both calls compare against the same original file and write to the same markup, full and
        // changed paths; Value6 is left empty.
        SixStringArg Arg(string source) => new() { Value1 = source, Value2 = original, Value3 = markup, Value4 = full, Value5 = changed, Value6 = "" };

        Assert.True(fixture.Client.IncrementalTranslate(Arg(after)).Value);
        // Markup lists Modified, Added and Deleted, in that order. The full file holds the two
        // current objects, while the changed file holds only the modified and added ones.
        Assert.Equal(new[] { "Modified model 10 Basic Wall", "Added model 12 Double Door", "Deleted model 11 Single Door" }, File.ReadAllLines(markup));
        Assert.Equal(2, AtfzFile.Read(full).Count);
        Assert.Equal(new[] { "10", "12" }, AtfzFile.Read(changed).Select(o => o.Id));

        // Against the same state, the call answers false and still rewrites markup and the changed
        // file as empty.
        Assert.False(fixture.Client.IncrementalTranslate(Arg(before)).Value);
        Assert.Empty(File.ReadAllLines(markup));
        Assert.Empty(AtfzFile.Read(changed));
    }

    [Fact]
    public void ExtractTranslationInfo_WritesTheCategoriesWithTheirParameters_AndTheObjectsWhenAsked()
    {
        var folder = fixture.NewFolder();
        var file = Sample.Write(Path.Combine(folder, "info.rvt"));
        var info = Path.Combine(folder, "info.xml");

        // With the flag false, only the categories and their parameter names are written, without
        // Product elements.
        fixture.Client.ExtractTranslationInfo(new StringStringBoolArg { Value1 = file, Value2 = info, Value3 = false });
        var root = XElement.Load(info);
        Assert.Equal(new[] { "Doors: Mark", "Walls: Comments Mark" }, root.Elements("Category")
            .Select(c => c.Attribute("Name")!.Value + ": " + string.Join(" ", c.Elements("Parameter").Select(p => p.Attribute("Name")!.Value))));
        Assert.Empty(root.Elements("Product"));

        fixture.Client.ExtractTranslationInfo(new StringStringBoolArg { Value1 = file, Value2 = info, Value3 = true });
        // With the flag true, one Product per object is written, carrying its Id.
        Assert.Equal(new[] { "10", "11" }, XElement.Load(info).Elements("Product").Select(p => p.Attribute("Id")!.Value));
    }
}
