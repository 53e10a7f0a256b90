/*
 * Converts between Windows locale identifiers (LCIDs) and Revit LanguageType values in both
 * directions, maps a LanguageType to a three-letter language code, and finds a 3D view family type
 * in a document. The two LCID switches cover the same sixteen languages, so each supported value
 * round-trips: FromLCID(2057) gives English_GB, and ToLCID(English_GB) gives 2057 back.
 * Unsupported inputs fall back to Unknown, 0 or "ENU" without throwing. Only the view type lookup
 * throws.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ATFRevitGrpcInterface;
using ElementId = Autodesk.Revit.DB.ElementId;
using Exception = System.Exception;
using Path = System.IO.Path;

namespace ATFRevitRCEHost
{
    static class HostUtils
    {
        /// <summary>
        /// Helper to convert an LCID to a LanguageType for Revit
        /// </summary>
        /// <param name="lcid">The LCID</param>
        /// <returns>The Revit Language Type</returns>
        internal static LanguageType FromLCID(int lcid)
        {
            // Any LCID outside the sixteen listed, including 0, returns LanguageType.Unknown, so
            // callers must test for Unknown rather than expect an exception.
            switch (lcid)
            {
                case 1029: return LanguageType.Czech;                 // cs-CZ
                case 1031: return LanguageType.German;                // de-DE
                case 1033: return LanguageType.English_USA;           // en-US
                case 2057: return LanguageType.English_GB;            // en-GB
                case 3082: return LanguageType.Spanish;               // es-ES
                case 1036: return LanguageType.French;                // fr-FR
                case 1040: return LanguageType.Italian;               // it-IT
                case 1041: return LanguageType.Japanese;              // ja-JP
                case 1042: return LanguageType.Korean;                // ko-KR
                case 1045: return LanguageType.Polish;                // pl-PL
                case 1046: return LanguageType.Brazilian_Portuguese;  // pt-BR
                case 1049: return LanguageType.Russian;               // ru-RU
                case 2052: return LanguageType.Chinese_Simplified;    // zh-CN
                case 1028: return LanguageType.Chinese_Traditional;   // zh-TW
                case 1038: return LanguageType.Hungarian;             // hu-HU
                case 1043: return LanguageType.Dutch;                 // nl-NL
                default: return LanguageType.Unknown;
            }
        }
        /// <summary>
        /// Does the inverse of FromLCID for the same sixteen languages. Unknown, or any other
        /// value, returns 0, and FromLCID maps 0 back to Unknown.
        /// </summary>
        internal static int ToLCID(LanguageType revitLanguage)
        {
            switch (revitLanguage)
            {
                case LanguageType.Czech: return 1029;                 // cs-CZ
                case LanguageType.German: return 1031;                // de-DE
                case LanguageType.English_USA: return 1033;           // en-US
                case LanguageType.English_GB: return 2057;            // en-GB
                case LanguageType.Spanish: return 3082;               // es-ES
                case LanguageType.French: return 1036;                // fr-FR
                case LanguageType.Italian: return 1040;               // it-IT
                case LanguageType.Japanese: return 1041;              // ja-JP
                case LanguageType.Korean: return 1042;                // ko-KR
                case LanguageType.Polish: return 1045;                // pl-PL
                case LanguageType.Brazilian_Portuguese: return 1046;  // pt-BR
                case LanguageType.Russian: return 1049;               // ru-RU
                case LanguageType.Chinese_Simplified: return 2052;    // zh-CN
                case LanguageType.Chinese_Traditional: return 1028;   // zh-TW
                case LanguageType.Hungarian: return 1038;             // hu-HU
                case LanguageType.Dutch: return 1043;                 // nl-NL
                // Unknown
                default: return 0;
            }
        }

        /// <summary>
        /// Only thirteen languages get their own code. English_GB, Hungarian, Dutch, Unknown and
        /// any other value all fall through to "ENU", so the result is never null.
        /// </summary>
        internal static string ToThreeLetter(LanguageType revitLanguage)
        {
            switch (revitLanguage)
            {
                case LanguageType.Chinese_Simplified: return "CHS";
                case LanguageType.Chinese_Traditional: return "CHT";
                case LanguageType.Czech: return "CSY";
                case LanguageType.English_USA: return "ENU";
                case LanguageType.German: return "DEU";
                case LanguageType.Italian: return "ITA";
                case LanguageType.Japanese: return "JPN";
                case LanguageType.Korean: return "KOR";
                case LanguageType.Spanish: return "ESP";
                case LanguageType.French: return "FRA";
                case LanguageType.Brazilian_Portuguese: return "PTB";
                case LanguageType.Polish: return "PLK";
                case LanguageType.Russian: return "RUS";
                default: return "ENU";
            }
        }
        /// <summary>
        /// Walks every ViewFamilyType the collector yields and returns the id of the first whose
        /// family is ThreeDimensional. If several 3D types exist, collector order alone decides
        /// which one is returned.
        /// </summary>
        internal static ElementId FindView3DFamilyType(Document doc)
        {
            FilteredElementCollector viewFamilyTypes = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType));

            foreach (Element elem in viewFamilyTypes)
            {
                // The as-cast followed by the null check passes over any element that is not a
                // ViewFamilyType instead of failing on it.
                ViewFamilyType viewFamilyType = elem as ViewFamilyType;
                if (viewFamilyType != null && viewFamilyType.ViewFamily == ViewFamily.ThreeDimensional)
                {
                    return elem.Id;
                }
            }
            // Reached only when the document holds no 3D view family type. It throws
            // ArgumentException rather than returning an unusable id, so callers that create a 3D
            // view need to handle it.
            throw new ArgumentException("Cannot find View Family Type for 3D view");
        }
    } //HostUtils
} //ATFRevitRCEHost
