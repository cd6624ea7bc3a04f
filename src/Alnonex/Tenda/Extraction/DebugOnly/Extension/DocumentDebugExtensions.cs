/*
 * Extension methods that let extraction code record, clear and read a document's debug
 * alternatives. Each method looks up the non-public instance field "_debugAlternatives" on
 * Document by reflection and casts its value to List<DebugAlternative>, so all four act on the
 * same list held by that document instance.
 */
#region Using Directive
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Alnonex.Tenda.SDK;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.ImageLib;
using Alnonex.Tenda.Common.Log;
using Alnonex.Tenda.Common.Resource;
using Alnonex.Tenda.OCR;
using Alnonex.Tenda.Interface;
using System.Windows;
using Alnonex.Tenda.Extraction.DebugOnly.Types;
#endregion
#pragma warning disable 1591
namespace Alnonex.Tenda.Extraction.DebugOnly.Extension
{
    internal static class DocumentDebugExtensions
    {        
        internal static void ClearDebugAlternatives(this Document document)
        {
            // If the field is not found, GetField returns null and GetValue throws; if the value
            // is not a List<DebugAlternative>, the cast yields null and the next call throws.
            FieldInfo fi = typeof(Document).GetField("_debugAlternatives", BindingFlags.Instance | BindingFlags.NonPublic);
            var debugAlternatives = fi.GetValue(document) as List<DebugAlternative>;
            debugAlternatives.Clear();
        }

        /// <summary>
        /// Stores alternatives as given, tagged as document-level; entries are appended in call
        /// order, and a name may repeat.
        /// </summary>
        internal static void AddDebugDocumentAlternatives(this Document document, string name, object alternatives)
        {
            FieldInfo fi = typeof(Document).GetField("_debugAlternatives", BindingFlags.Instance | BindingFlags.NonPublic);
            var debugAlternatives = fi.GetValue(document) as List<DebugAlternative>;
            debugAlternatives.Add(new DebugAlternative
            {
                Name = name,
                Result = alternatives,
                AlternativeType = DebugAlternativeType.DocumentAlternatives
            });
        }

        /// <summary>
        /// Page entries share one list with document entries and are told apart only by
        /// AlternativeType.
        /// </summary>
        internal static void AddDebugPageAlternatives(this Document document, string name, object alternatives)
        {
            FieldInfo fi = typeof (Document).GetField("_debugAlternatives", BindingFlags.Instance | BindingFlags.NonPublic);
            var debugAlternatives = fi.GetValue(document) as List<DebugAlternative>;
            debugAlternatives.Add(new DebugAlternative
            {
                Name = name,
                Result = alternatives,
                AlternativeType = DebugAlternativeType.PageAlternatives
            });
        }
        internal static ReadOnlyCollection<DebugAlternative> GetDebugAlternatives(this Document document)
        {
            FieldInfo fi = typeof(Document).GetField("_debugAlternatives", BindingFlags.Instance | BindingFlags.NonPublic);
            var debugAlternatives = fi.GetValue(document) as List<DebugAlternative>;
            // The wrapper is a view over the live list, so later adds or clears show through it.
            return debugAlternatives.AsReadOnly();
        }
    }
}
#pragma warning restore 1591
