/*
 * Calls the host's classes directly in this test process rather than over gRPC:
 * HostFailureProcessor, ProgressHandler, LinkLoader, HostUtils and AssemblyLoadResolver. Messages
 * those classes report collect in RceHostToBroker and are drained by Kept. Each test calls Kept
 * before its action, so only the new messages are compared. Tests that change the progress style
 * or the HOME variable put them back in finally blocks.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using ATFRevitGrpcInterface;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>
/// The rules that the jobs rest on, in-process against the engine stand-in. One class, so that the
/// kept broker text and the progress style, which are static, are not used by two tests at once.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Init is called on the installed product before its Application is read; each call gives the
    /// test a fresh Application.
    /// </summary>
    private static Application NewApplication()
    {
        var product = Product.GetInstalledProduct();
        product.Init();
        return product.Application;
    }

    /// <summary>
    /// The tests rely on each call taking away what it returns. A call whose result is ignored
    /// therefore discards older messages.
    /// </summary>
    private static (string[] Output, string[] Errors) Kept()
    {
        RceHostToBroker.RetrieveMessages(out var output, out var errors);
        return (output.ToArray(), errors.ToArray());
    }

    [Fact]
    public void HostFailureProcessor_DeletesWarnings_ResolvesErrors_ReportsTheRest_AndGivesUpAfterThreeAttempts()
    {
        var document = NewApplication().NewProjectDocument(string.Empty);
        // There are seven ids: the warning lists all seven and the stuck error only five, which
        // shows where the list is cut.
        var ids = Enumerable.Range(1, 7).Select(i => new ElementId(i)).ToList();
        var warning = new FailureMessageAccessor("Warned", FailureSeverity.Warning, ids);
        var stuck = new FailureMessageAccessor("Stuck", FailureSeverity.Error, ids.Take(5));
        var processor = new HostFailureProcessor();
        Kept();

        var failures = new FailuresAccessor(document, new[] { warning, stuck });
        Assert.Equal(FailureProcessingResult.Continue, processor.ProcessFailures(failures));
        var (output, errors) = Kept();
        // The warning is reported with its first five ids and "...", since it had more than five.
        // The error with exactly five ids shows no ellipsis.
        Assert.Equal(new[] { "<Warning>Warned : 1, 2, 3, 4, 5, ...</Warning>" }, output);
        Assert.Equal(new[] { "Stuck : 1, 2, 3, 4, 5" }, errors);
        // The warning was deleted from the accessor, leaving only the unresolvable error, and the
        // result is Continue.
        Assert.Equal(new[] { stuck }, failures.GetFailureMessages());

        var fixable = new FailureMessageAccessor("Fixable", FailureSeverity.Error, Array.Empty<ElementId>(), resolvable: true);
        failures = new FailuresAccessor(document, new[] { fixable, stuck });
        // With a resolvable error present, the answer is ProceedWithCommit. Fixable is kept as a
        // warning, and this time the stuck error is not reported.
        Assert.Equal(FailureProcessingResult.ProceedWithCommit, processor.ProcessFailures(failures));
        (output, errors) = Kept();
        Assert.Equal(new[] { "<Warning>Fixable</Warning>" }, output);
        Assert.Empty(errors);

        // Three recorded resolution attempts make the processor give up: it rolls back and reports
        // the default OperationCanceledException message.
        fixable.AttemptedResolutions.AddRange(Enumerable.Repeat(FailureResolutionType.Default, 3));
        Assert.Equal(FailureProcessingResult.ProceedWithRollBack, processor.ProcessFailures(new FailuresAccessor(document, new[] { fixable })));
        Assert.Equal(new[] { new OperationCanceledException().Message }, Kept().Errors);

        var corrupt = new FailureMessageAccessor("Corrupt", FailureSeverity.DocumentCorruption, ids);
        // A DocumentCorruption failure is not rolled back; it answers Continue and its text goes
        // to the errors.
        Assert.Equal(FailureProcessingResult.Continue, processor.ProcessFailures(new FailuresAccessor(document, new[] { corrupt })));
        Assert.Equal(new[] { "Corrupt" }, Kept().Errors);
    }

    [Fact]
    public void ProgressHandler_ReportsTwoLevelsOfNestedCaptionsOnce_AndCancelsWhenTheBrokerHasExited()
    {
        var application = NewApplication();
        try
        {
            // The current process is passed as the broker, so it is running while the captions are
            // raised.
            using (new ProgressHandler(application, Process.GetCurrentProcess(), ProgressStyle.ReportAsIncreasingIndents))
            {
                Kept();
                application.RaiseProgress(ProgressStage.Started, "Open");
                application.RaiseProgress(ProgressStage.Started, "Load");
                application.RaiseProgress(ProgressStage.Started, "Read");
                application.RaiseProgress(ProgressStage.PositionChanged, "Read");
                application.RaiseProgress(ProgressStage.Finished, "Read");
                application.RaiseProgress(ProgressStage.Finished, "Load");
                application.RaiseProgress(ProgressStage.CaptionChanged, "Opened");
                // Started captions nest. The first level is reported alone and the second is
                // joined to it with " : ". The third level, position changes and Finished events
                // produce nothing. The CaptionChanged caption after the two Finished events is
                // reported at the top level, and each line is indented by two spaces.
                Assert.Equal(new[] { "  Open", "  Open : Load", "  Opened" }, Kept().Output);
            }

            // The broker has already exited, so the progress raised while saving makes the handler
            // cancel, seen as OperationCanceledException.
            using var broker = Process.Start("true");
            broker.WaitForExit();
            using (new ProgressHandler(application, broker, ProgressStyle.Relative))
            {
                Assert.Throws<OperationCanceledException>(() => application.NewProjectDocument(string.Empty).SaveAs(Path.GetTempFileName(), new SaveAsOptions { OverwriteExistingFile = true }));
            }
        }
        finally
        {
            // The progress style is static, so it is reset to Relative for the tests that follow.
            HostFailureProcessor.ProgressStyle = ProgressStyle.Relative;
        }
    }

    [Fact]
    public void LinkLoader_MapsCloudDrivePathsUnderHome_SearchingUpTheProjectFolder()
    {
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a new temporary folder because the cloud-drive paths are mapped under it.
        // The finally block restores the variable and deletes the folder.
        var home = Directory.CreateTempSubdirectory("rce-links").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            var models = Path.Combine(home, "BIM 360", "Project", "Models");
            // The Level folder is created empty. Link.rvt sits one folder up, so it is found only
            // by searching up from the recorded folder.
            Directory.CreateDirectory(Path.Combine(models, "Level"));
            var link = Sample.Write(Path.Combine(models, "Link.rvt"), """<Element Id="5" Category="Columns" Name="Column"/>""");
            Sample.Write(Path.Combine(models, "Moved.rvt"), """<Element Id="6" Category="Columns" Name="Pillar"/>""");
            // The "bim 360" prefix differs in case from the "BIM 360" folder, and both links using
            // it are expected to load. The "Other Drive" prefix has no folder under HOME.
            var host = Sample.Write(Path.Combine(home, "host.rvt"), """
                <Element Id="20" Class="RevitLinkType" Name="Link.rvt" Path="bim 360://Project/Models/Level/Link.rvt"/>
                <Element Id="21" Class="RevitLinkType" Name="Other.rvt" Path="Other Drive://Project/Models/Other.rvt"/>
                <Element Id="22" Class="RevitLinkType" Name="Moved.rvt" Path="bim 360://Project/Models/Old/Moved.rvt"/>
                """);
            var application = NewApplication();
            // A document of the link's file name is open, so its plain load is refused. Moved.rvt's
            // plain load finds no file, and its recorded folder is not here.
            application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(link), new OpenOptions());
            var document = application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(host), RceConnector.CreateRvtOpenOptions());
            Kept();

            LinkLoader.LoadRvtLinks(document);

            Assert.Equal(LinkedFileStatus.Loaded, document.GetElement(new ElementId(20))!.GetExternalFileReference().GetLinkedFileStatus());
            Assert.Equal(LinkedFileStatus.Loaded, document.GetElement(new ElementId(22))!.GetExternalFileReference().GetLinkedFileStatus());
            // Only the unmapped link is reported, as an indented warning carrying its full
            // recorded path.
            Assert.Equal(new[] { "  <Warning>Other Drive://Project/Models/Other.rvt</Warning>" }, Kept().Output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void HostUtils_MapsEachListedLanguageBothWays_AndOthersToUnknown()
    {
        var listed = new[] { 1029, 1031, 1033, 2057, 3082, 1036, 1040, 1041, 1042, 1045, 1046, 1049, 2052, 1028, 1038, 1043 };

        // Each listed value maps to a language and back to itself, and the distinct count shows no
        // two values share a language.
        Assert.Equal(listed, listed.Select(lcid => HostUtils.ToLCID(HostUtils.FromLCID(lcid))));
        Assert.Equal(listed.Length, listed.Select(HostUtils.FromLCID).Distinct().Count());
        // A value not in the list maps to Unknown, and Unknown maps back to 0, not to the value
        // given.
        Assert.Equal(LanguageType.Unknown, HostUtils.FromLCID(4105));
        Assert.Equal(0, HostUtils.ToLCID(LanguageType.Unknown));
        Assert.Equal(("DEU", "ENU"), (HostUtils.ToThreeLetter(LanguageType.German), HostUtils.ToThreeLetter(LanguageType.English_GB)));
    }

    [Fact]
    public void AssemblyLoadResolver_LoadsAMissingAssemblyFromASearchDirectory()
    {
        // The folder name holds a space, and the GUID gives an assembly name that cannot already
        // be loaded in the process.
        var folder = Directory.CreateTempSubdirectory("Resolver Probe").FullName;
        var name = "ResolverProbe" + Guid.NewGuid().ToString("N");
        // The saved dll holds one public type, enough for Assembly.Load to return a real assembly.
        var builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
        builder.DefineDynamicModule(name).DefineType("Probe", TypeAttributes.Public).CreateType();
        builder.Save(Path.Combine(folder, name + ".dll"));

        using (var resolver = new AssemblyLoadResolver())
        {
            resolver.AddSearchDirectory(folder);

            // The assembly is found only through the added search directory, so its Location lies
            // in that folder.
            Assert.Equal(folder, Path.GetDirectoryName(Assembly.Load(name).Location));
            // An unknown name still throws FileNotFoundException while the resolver is active.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load(name + "Missing"));
        }
        // The folder is deleted only after the resolver has been disposed.
        Directory.Delete(folder, true);
    }
}
