using System;
using System.IO;
using Autodesk.Revit.DB;

namespace ATFRevitRCEHost;

/// <summary>
/// Generates IFC exports from a Revit document.
/// </summary>
internal static class IfcCreator
{
    /// <summary>
    /// Exports the Revit document to an IFC file of the requested IFC version.
    /// </summary>
    internal static void Run(Document revitDocument, string ifcFileName, string version)
    {
        if (revitDocument is null) throw new ArgumentNullException(nameof(revitDocument));
        if (string.IsNullOrEmpty(ifcFileName)) throw new ArgumentNullException(nameof(ifcFileName));

        IFCVersion ifcVersion;
        // Matching is case-insensitive, so "ifc2x3" and "Ifc4x3" are accepted; a null version
        // throws here.
        switch (version.ToUpper())
        {
            // IFC2X3 is exported as the Coordination View 2.0 flavour, not plain 2x3.
            case "IFC2X3": ifcVersion = IFCVersion.IFC2x3CV2;
                break;
            case "IFC4X3": ifcVersion = IFCVersion.IFC4x3;
                break;
            default: throw new ArgumentOutOfRangeException(nameof(version));
        }

        // Delete the target file if it already exists.
        if (File.Exists(ifcFileName))
        {
            File.Delete(ifcFileName);
        }

        // Template edits and anything the export changes happen inside this transaction and are
        // rolled back, so the document is unchanged afterwards.
        using (var transaction = new RevitTransaction(revitDocument, "Export as IFC"))
        using (var exportTemplate = IFCParameterTemplate.GetOrCreateInSessionTemplate(revitDocument))
        {
            exportTemplate.ExportIFCCommonPropertySets = true; // this is generally useful  
            exportTemplate.ExportRevitElementParameters = true; // this is necessary for exporting e.g. Phase information
            var ifcExportOptions = new IFCExportOptions();
            // Points the export at the in-session template by name, so the two flags set above
            // take effect.
            ifcExportOptions.AddOption("PropertyMapping", exportTemplate.Name);
            ifcExportOptions.FileVersion = ifcVersion;
            // Export takes folder and file name separately; for "C:\out\model.ifc" that is
            // "C:\out" and "model.ifc".
            var folder   = Path.GetDirectoryName(ifcFileName);
            var baseName = Path.GetFileName(ifcFileName);
            revitDocument.Export(folder, baseName, ifcExportOptions);
            transaction.RollBack();
        }
    }
}
