/*
 * Records an RVT source document under the name it was requested by, optionally with a substitute
 * file name for a document that came from a zip. These records are kept in a dictionary keyed
 * case-insensitively by the original file name, so "A.rvt" and "a.RVT" find the same entry.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ATFRevitRCEHost;

internal class SourceDocumentDescription
{
    public string OriginalFileName { get; }
    public string SubstituteFileName { get; }
    public Document Document { get; }

    public SourceDocumentDescription(string revitFileName, Document revitDocument)
    {
        OriginalFileName = revitFileName;
        Document = revitDocument;
    }

    public SourceDocumentDescription(string revitFileName, string substituteFileName, Document revitDocument)
    :this(revitFileName,revitDocument)
    {
        SubstituteFileName = substituteFileName;
    }

    /// <summary>
    /// A null substitute, whether passed in or left unset by the two-argument constructor, means
    /// the document is not a zip.
    /// </summary>
    public bool IsZip => SubstituteFileName != null;
}

/// <summary>
/// Convenience class to centralize the logic associated with managing RVT documents that can exist as zip files.
/// </summary>
internal class SourceDocumentsDictionary : Dictionary<string, SourceDocumentDescription>
{
    public SourceDocumentsDictionary() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// Uses the indexer, so a name already present in any casing is replaced instead of throwing as
    /// Dictionary.Add would.
    /// </summary>
    public void Add(string originalFileName, string newFileName, Document document)
    {
        this[originalFileName] = new SourceDocumentDescription(originalFileName, newFileName, document);
    }
}
