/*
 * Holds one named debug entry: a label, the result object as passed in, and whether it came from
 * document or page alternatives.
 */
#region Using Directive
using Alnonex.Tenda.SDK;
using Alnonex.Tenda.Common.Model;
using Alnonex.Tenda.ImageLib;
using Alnonex.Tenda.Common.Log;
using Alnonex.Tenda.Common.Resource;
using Alnonex.Tenda.OCR;
using Alnonex.Tenda.Interface;
using System.Windows;
#endregion
#pragma warning disable 1591
namespace Alnonex.Tenda.Extraction.DebugOnly.Types
{
    internal class DebugAlternative
    {
        public string Name { get; set; }
        public object Result { get; set; }
        /// <summary>
        /// Set by whichever add method created the entry.
        /// </summary>
        public DebugAlternativeType AlternativeType { get; set; }    
    }
}
#pragma warning restore 1591
