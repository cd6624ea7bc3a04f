using System;
using System.Linq;
using System.Diagnostics;



namespace Alnonex.Gavia
{
    /// <summary>
    /// Maps old field names to current field names, so stored fields can be connected with current fields from the 
    /// project. This is only needed if requested. 
    /// 
    /// For each field a compatible field should exist in the history, the schema was updated by.
    /// 
    /// Remark for boo: it is not the best solution, but I think it is ok that the 
    /// FieldNameCompatibility is an public class for we 
    /// only need this as a container class. Furthermore classes are
    /// used internally and as it is consistend anyway for the boo application,
    /// I decided to just make the class public and let the boo server create
    /// such a list if required.
    /// </summary>    
    public class FieldNameCompatibility
    {
        /// <summary>
        /// The 32039:Shipment.Date represents the primary Key fromDB.ProjectFieldTable and in case of ProjectTable 
        /// 32039:Document. Therefore classs document should cover both since they are not used to simutaneous.
        /// Only one should be filled at a time. 
        /// Switch on Datatype to determine the type of the string.
        /// </summary>
        public string OldName { get; set; }

        /// <summary>
        /// Name of the field in the project the project is updated to. 
        /// Switch on Datatype to determine the type of the string.
        /// </summary>
        public string CurrentName { get; set; }

        public FieldNameCompatibility(string oldName, string newName)
        {
            OldName = oldName;
            CurrentName = newName;
        }

        /// <summary>
        /// CurrentName has the form "Document.Field". A document rename replaces the first segment
        /// and a field rename replaces the second. For example, with "Invoice.Total", renaming
        /// document "Invoice" to "Bill" gives "Bill.Total".
        /// </summary>
        internal void RenameReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
        {
            // The assert only runs in debug builds. In release builds, any other item type passes
            // both branches and leaves CurrentName unchanged.
            Debug.Assert(itemType == ProjectItemType.DocumentType || itemType == ProjectItemType.FieldType);

            if (itemType == ProjectItemType.DocumentType)
            {
                string[] parts = CurrentName.Split('.');

                if ((parts.Length > 0) && (parts[0] == renameInformation.OldItemName))
                {
                    // A name without a dot refers to the document alone, so the whole name becomes
                    // the new document name.
                    if (parts.Length > 1)
                    {
                        CurrentName = string.Format("{0}.{1}", renameInformation.NewItemName, parts[1]);
                    }
                    else
                    {
                        CurrentName = renameInformation.NewItemName;
                    }
                }
            }
            else if (itemType == ProjectItemType.FieldType)
            {
                string[] parts = CurrentName.Split('.');

                // A field rename needs a second segment. A name without a dot is never changed
                // here.
                if ((parts.Length > 1) && (parts[1] == renameInformation.OldItemName))
                {
                    CurrentName = string.Format("{0}.{1}", parts[0], renameInformation.NewItemName);
                }
            }
        }
    }
}
