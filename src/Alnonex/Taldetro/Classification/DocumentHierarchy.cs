using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Hierarchy Item
    /// </summary>
    public class DocumentHierarchyItem
    {
        private List<DocumentHierarchyItem> _children;

        /// <summary>
        /// Gets the ID for this item.
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// Gets the name of this item.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the root of this item.
        /// </summary>
        public DocumentHierarchyRoot Root { get; private set; }

        /// <summary>
        /// Gets the children of this item.
        /// </summary>
        public ReadOnlyCollection<DocumentHierarchyItem> Children
        {
            get
            {
                return _children.AsReadOnly();
            }
        }

        internal DocumentHierarchyItem(int id, string name, DocumentHierarchyRoot root)
        {
            ID = id;
            Name = name;
            Root = root;
            _children = new List<DocumentHierarchyItem>();
        }

        internal void AddChild(DocumentHierarchyItem childItem)
        {
            _children.Add(childItem);
        }
    }

    /// <summary>
    /// Document Hierarchy Root
    /// </summary>
    public class DocumentHierarchyRoot
    {
        /// <summary>
        /// Items are kept in three places that must stay in step: the tree under _children, name to
        /// ID in _allItems, and name to item in _itemsMap.
        /// </summary>
        private List<DocumentHierarchyItem> _children;
        private Dictionary<string, int> _allItems;
        private List<string> _duplicateItems;
        private Dictionary<string, DocumentHierarchyItem> _itemsMap;

        /// <summary>
        /// Gets the children of this root.
        /// </summary>
        public ReadOnlyCollection<DocumentHierarchyItem> Children
        {
            get
            {
                // AsReadOnly wraps the list without copying, so callers also see children added
                // later.
                return _children.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets all items in the hierarchy dictionary.
        /// </summary>
        public Dictionary<string, int> AllItems
        {
            get
            {
                return _allItems;
            }
        }
        /// <summary>
        /// Gets all the used duplicate items.
        /// </summary>
        public ReadOnlyCollection<string> DuplicateItems
        {
            get
            {
                return _duplicateItems.AsReadOnly();
            }
        }

        /// <summary>
        /// Creates a new Document Hierarchy Root.
        /// </summary>
        public DocumentHierarchyRoot()
        {
            _children = new List<DocumentHierarchyItem>();
            _allItems = new Dictionary<string, int>();
            _duplicateItems = new List<string>();
            _itemsMap = new Dictionary<string, DocumentHierarchyItem>();
        }

        /// <summary>
        /// This is a debug-version to add an item to the hieararchy. The ID of the item 
        /// is one plus the highest value of the new item that is being added.
        /// </summary>
        /// <param name="name">Name of child item</param>
        /// <param name="parentName">Not required, when null or empty string, the item is put as a child of the root node</param>
        /// <returns>Returns the new item.</returns>
        public DocumentHierarchyItem AddChild(string name, string parentName)
        {
            // Example: with IDs 3 and 7 in use the new item gets 8; in an empty hierarchy it gets
            // 1.
            int maxId = 0;
            if (_allItems.Any())
            {
                maxId = _allItems.Values.Max();
            }

            return AddChild(name, parentName, maxId + 1);
        }

        /// <summary>
        /// Adds an item to the hierarchy.
        /// </summary>
        /// <param name="name">Name of child item</param>
        /// <param name="parentName">Not required, when null or empty string, the item is put as a child of the root node</param>
        /// <param name="id">ID of child item.</param>
        /// <returns>Returns the new item.</returns>
        public DocumentHierarchyItem AddChild(string name, string parentName, int id)
        {
            // Empty names are rejected like null, since the name is the key for parent lookup and
            // duplicate detection.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // The ID check runs before the duplicate-name check, so a repeated name with an ID
            // already in use throws instead of being recorded as a duplicate.
            if (_allItems.ContainsValue(id))
            {
                throw new ArgumentException(Resources.DocumentHierarchyRoot_AddChild_IDAlreadyUsedInHierarchy, "id");
            }

            // A parent must be added before its children, since names are resolved only against
            // items already present.
            if (!String.IsNullOrEmpty(parentName) && !_allItems.ContainsKey(parentName))
            {
                throw new ArgumentException(Resources.DocumentHierarchyRoot_AddChild_ParentNameNotExistInHierarchy, "parentName");
            }

            DocumentHierarchyItem item = new DocumentHierarchyItem(id, name, this);
            // A repeated name leaves the tree unchanged: it is only appended to DuplicateItems
            // (once per attempt, so a name can appear several times) and null is returned.
            if (_allItems.ContainsKey(name))
            {
                _duplicateItems.Add(name);
                return null;
            }
            else
            {
                if (String.IsNullOrEmpty(parentName))
                {
                    _children.Add(item);
                }
                else
                {
                    // This cannot be null here, because the parent name passed the check against
                    // _allItems, and _allItems and _itemsMap are always filled together below.
                    DocumentHierarchyItem parentItem = GetItemByName(parentName);
                    parentItem.AddChild(item);
                }
                _allItems.Add(name, id);
                _itemsMap.Add(name, item);
            }

            return item;
        }

        /// <summary>
        /// Gets an item by its name. Internally the data is stored in a dictionary. If the given item
        /// is not in the dictionary, null is returned.
        /// </summary>
        /// <param name="name">The name of the item. </param>
        /// <returns>Returns the DocumentHierarchyItem or null when the item was not found.</returns>
        public DocumentHierarchyItem GetItemByName(string name)
        {
            // Unlike an unknown name, a null or empty name throws rather than returning null.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            DocumentHierarchyItem item;
            if (_itemsMap.TryGetValue(name, out item))
            {
                return item;
            }

            return null;
        }
    }

}
