using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Alnonex.Gavia.Integration
{
    /// <summary>
    /// This class describes what custom property a project contains. It may contain
    /// one list of properties for between the Project and DocumentType and zero or more lists 
    /// for field/zone properties. Every Field/zone must have its own entry - to create a single property
    /// for all fields, use "ALL" as the field name
    /// </summary>
    public class PropertySchema
    {
        /// <summary>
        /// A List of custom properties of a project
        /// </summary>
        public List<PropertyDefinition> ProjectProperties { get; set; }

        /// <summary>
        /// A List of custom properties of a document-type
        /// </summary>
        public List<PropertyDefinition> DocumentTypeProperties { get; set; }

        /// <summary>
        /// A list of lists that contains all the field (=zone) properties of the Document-type
        /// </summary>
        public List<FieldPropertyList> FieldProperties { get; set; }

        /// <summary>
        /// Returns an error message if the PropertySchema is incomplete or otherwise invalid
        /// </summary>
        public string Validate()
        {
            // Every problem is collected, one line each, so a single call reports all errors
            // rather than only the first.
            StringBuilder errorMessage = new StringBuilder();
            // Check if all properties have a valid ID
            if(ProjectProperties != null)
            {
                int i = 0;
                // IDs only have to be unique within this list; the document-type list has its own
                // set, so one ID may appear in both.
                HashSet<string> knownPropertyIDs = new HashSet<string>();
                foreach(var prop in ProjectProperties)
                {
                    if(string.IsNullOrEmpty(prop.PropertyID))
                        errorMessage.AppendLine(string.Format("ProjectProperty({0}) : PropertyID must not be empty", i));
                    else if(knownPropertyIDs.Contains(prop.PropertyID))
                        errorMessage.AppendLine(string.Format("ProjectProperty({0} - {1}) : Duplicate PropertyID found", i, prop.PropertyID));
                    knownPropertyIDs.Add(prop.PropertyID);
                    // Validate also runs for properties with an empty or duplicate ID, so every
                    // listed property gets its Default Control resolved.
                    string error = prop.Validate();
                    if (error != null)
                        errorMessage.AppendLine(string.Format("ProjectProperty({0} - {1}) : {2}", i, prop.PropertyID, error));
                    i++;
                }
            }

            // Check if all properties have a valid ID
            if (DocumentTypeProperties != null)
            {
                int i = 0;
                HashSet<string> knownPropertyIDs = new HashSet<string>();
                foreach (var prop in DocumentTypeProperties)
                {
                    if (string.IsNullOrEmpty(prop.PropertyID))
                        errorMessage.AppendLine(string.Format("DocumentTypeProperty({0}) : PropertyID must not be empty", i));
                    else if (knownPropertyIDs.Contains(prop.PropertyID))
                        errorMessage.AppendLine(string.Format("DocumentTypeProperty({0} - {1}) : Duplicate PropertyID found", i, prop.PropertyID));
                    knownPropertyIDs.Add(prop.PropertyID);
                    string error = prop.Validate();
                    if (error != null)
                        errorMessage.AppendLine(string.Format("DocumentTypeProperty({0} - {1}) : {2}", i, prop.PropertyID, error));
                    i++;
                }
            }

            if(FieldProperties != null)
            {
                // Filled only when the ALL list is reached, so only lists after it are checked
                // against it. With fields [A, ALL] sharing ID x nothing is reported; with [ALL, A]
                // it is.
                HashSet<string> globalProperties = new HashSet<string>();
                HashSet<string> knownFields = new HashSet<string>();
                foreach(var fList in FieldProperties)
                {
                    if(string.IsNullOrEmpty(fList.Field))
                    {
                        errorMessage.AppendLine("Field property must not be empty on FieldProperties element.");
                        // An entry without a Field name is skipped entirely, so its properties are
                        // neither ID-checked nor passed to Validate.
                        continue;
                    }
                    // A duplicate field name is reported, but its properties are still checked.
                    if (knownFields.Contains(fList.Field))
                        errorMessage.AppendLine(string.Format("Duplicate Field name for FieldProperties found: {0}", fList.Field));
                    knownFields.Add(fList.Field);

                    int i = 0;
                    HashSet<string> knownPropertyIDs = new HashSet<string>();
                    foreach (var prop in fList.Properties)
                    {
                        if (string.IsNullOrEmpty(prop.PropertyID))
                            errorMessage.AppendLine(string.Format("FieldProperty({0}-{1}) : PropertyID must not be empty", i, fList.Field));
                        else if (knownPropertyIDs.Contains(prop.PropertyID))
                            errorMessage.AppendLine(string.Format("DocumentTypeProperty({0} - {1}) : Duplicate PropertyID found", i, prop.PropertyID));
                        else if (globalProperties.Contains(prop.PropertyID))
                            errorMessage.AppendLine(string.Format("DocumentTypeProperty({0} - {1}) : PropertyID exists already in list of ALL field properties", i, prop.PropertyID));

                        knownPropertyIDs.Add(prop.PropertyID);
                        string error = prop.Validate();
                        // Field property errors are added without an index or field prefix.
                        if (error != null)
                            errorMessage.AppendLine(error);
                        i++;
                    }
                    // The comparison is exact and case-sensitive; a field named "all" is an
                    // ordinary field.
                    if (fList.Field == "ALL")
                        globalProperties = knownPropertyIDs;
                }
            }


            // Returns null when valid and never an empty string.
            if (errorMessage.Length > 0)
                return errorMessage.ToString();

            return null;
        }
    }
}
