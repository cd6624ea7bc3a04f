/*
 * Holds a table column's integer ID and its name as model values stored by key through the base
 * class; both setters are private, so only the two-argument constructor assigns them.
 */
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a column's unique ID and its name as found in the input file.
    /// </summary>
    [ModelObject]
    public class TableColumn : ModelObject
    {
        /// <summary>
        /// Runs the parameterless constructor first, then stores both values.
        /// </summary>
        public TableColumn(int id, string name) : this()
        {
            ID = id;
            Name = name;
        }

        public TableColumn()
        {
        }

        public int ID
        {
            get
            {
                return GetValue<int>("ID");
            }
            private set
            {
                SetValue("ID", value);
            }
        }

        public string Name
        {
            get
            {
                return GetValue<string>("Name");
            }
            private set
            {
                SetValue("Name", value);
            }
        }
    }
}
