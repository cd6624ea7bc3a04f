/*
 * Checks the module's custom property definitions, at project level and document-type level,
 * before they are used. Validate walks each list, reports empty and duplicate IDs, and runs each
 * definition's own Validate. It gathers every problem as one line of text instead of stopping at
 * the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Alnonex.Taldetro.Classification.Integration {
    /// <summary>
    /// Holds custom properties for specific module as defined in module manifest.
    /// </summary>
    public class PropertySchema
    {
        /// <summary>
        /// Projet level properties
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<PropertyDefinition> ProjectProperties { get; set; }

        /// <summary>
        /// Document type level properties
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<PropertyDefinition> DocumentTypeProperties { get; set; }

        /// <summary>
        /// Validates definition of custom properties
        /// </summary>
        /// <returns>Null on success or contains error information</returns>
        public string Validate()
        {
            // Collects one line per problem; an empty builder at the end means success.
            StringBuilder s = new StringBuilder();

            if(this.ProjectProperties != null)
            {
                int index = 0;
                // The ID set is kept per list, so the same ID in both lists is not reported as a
                // duplicate.
                HashSet<string> NameList = new HashSet<string>();
                foreach(var p in this.ProjectProperties)
                {
                    if(string.IsNullOrEmpty(p.PropertyID))
                        s.AppendLine(string.Format("ProjectProperty({0}) : PropertyID must not be empty", index));
                    else
                    {
                        // Only the second and later occurrences are reported; for example IDs A,
                        // B, A give "ProjectProperty(2 - A) : Duplicate PropertyID found", using
                        // the zero-based index.
                        if(NameList.Contains(p.PropertyID))
                            s.AppendLine(string.Format("ProjectProperty({0} - {1}) : Duplicate PropertyID found", index, p.PropertyID));
                    }
                    NameList.Add(p.PropertyID);
                    // The definition's Validate can also change it, replacing a Default control
                    // with the one implied by its input type.
                    string b = p.Validate();
                    if(b != null)
                        s.AppendLine(string.Format("ProjectProperty({0} - {1}) : {2}", index, p.PropertyID, b));
                    index++;
                }
            }

            if(this.DocumentTypeProperties != null)
            {
                int index = 0;
                HashSet<string> NameList = new HashSet<string>();
                foreach(var p in this.DocumentTypeProperties)
                {
                    if(string.IsNullOrEmpty(p.PropertyID))
                        s.AppendLine(string.Format("DocumentTypeProperty({0}) : PropertyID must not be empty", index));
                    else
                    {
                        if(NameList.Contains(p.PropertyID))
                            s.AppendLine(string.Format("DocumentTypeProperty({0} - {1}) : Duplicate PropertyID found", index, p.PropertyID));
                    }
                    // Empty IDs are added to the set too, but they are reported only by the
                    // empty-ID check, never as duplicates.
                    NameList.Add(p.PropertyID);

                    string b = p.Validate();
                    if(b != null)
                        s.AppendLine(string.Format("DocumentTypeProperty({0} - {1}) : {2}", index, p.PropertyID, b));
                    index++;
                }
            }

            // Returns null when nothing was found, so callers test for null rather than for an
            // empty string.
            if(s.Length > 0)
                return s.ToString();

            return null;
        }
    }
}
