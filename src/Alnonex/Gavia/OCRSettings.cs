/*
 * Named OCR settings entry with an Id, usable in NamedItemList through INamedItem.
 */
using System;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Gavia.DB;

namespace Alnonex.Gavia
{
    #region Data Classes

    public struct _OCRSettingsData
    {
        private String _name;

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Int32 Id;

    }

    #endregion

    public class OCRSettings : INamedItem
    {
        #region INamedItem Members

        public String Name { get; set; }
        public Int32 Id { get; set; }

        /// <summary>
        /// Renames through the interface, as NamedItemList.RenameItem does. The public Name setter
        /// can also change the name.
        /// </summary>
        void INamedItem.SetName(String newName)
        {
            this.Name = newName;
        }

        #endregion
    }

}
