/*
 * Keeps named items in two structures: an observable ordered list of root items, also exposed as a
 * read-only view, and a name-to-item dictionary that covers every inserted item, whether it is a
 * root item or not. New items come from the OnCreateNamedItem handler, and InsertItem registers
 * them. Inserting and removing always update the dictionary, and update the list only when asked.
 * Renaming rekeys the dictionary. Items and Dictionary hand out the live collections, so changes
 * made through them bypass this pairing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Alnonex.Gavia
{
    internal class NamedItemList<ItemType> where ItemType: class,INamedItem
    {
        private ObservableCollection<ItemType> _items;
        private ReadOnlyObservableCollection<ItemType> _readOnlyItems;
        private Dictionary<String, ItemType> _name2ItemTypeMap;
        /// <summary>
        /// The handler must be attached before CreateItem is called, because invoking a null
        /// delegate throws NullReferenceException.
        /// </summary>
        public event CreateNamedItem OnCreateNamedItem;

        public NamedItemList()
        {
            _items = new ObservableCollection<ItemType>();
            // The read-only wrapper is a view over _items, so it reflects every later change to
            // that list and raises the same change notifications.
            _readOnlyItems = new ReadOnlyObservableCollection<ItemType>(_items);
            _name2ItemTypeMap = new Dictionary<String, ItemType>();
        }

        public ObservableCollection<ItemType> Items
        {
            get { return _items; }
        }

        public ReadOnlyObservableCollection<ItemType> ReadOnlyItems
        {
            get { return _readOnlyItems; }
        }

        public Dictionary<String, ItemType> Dictionary
        {
            get { return _name2ItemTypeMap; }
        }

        public void Clear()
        {
            _items.Clear();
            _name2ItemTypeMap.Clear();
        }


        /// <summary>
        /// Returns true only for a name that is already registered, and errorMessage is empty on
        /// success. Unlike CreateItem, this method does not trim, so " Box" fails even when "Box"
        /// exists.
        /// </summary>
        public Boolean IsValidName(String itemName, out String errorMessage)
        {
            errorMessage = String.Empty;
            if (String.IsNullOrEmpty(itemName))
            {
                errorMessage = "An item name must not be empty.";
                return false;
            }
            if (!_name2ItemTypeMap.ContainsKey(itemName))
            {
                errorMessage = String.Format("The item name {0} doesn't exist.", itemName);
                return false;
            }
            return true;
        }

        public ItemType CreateItem(String itemName, Boolean insertAtRootList)
        {
            if (itemName == null)
                throw new ArgumentNullException("itemName");
            // Trimming before the checks makes " Box " and "Box" the same name, and the trimmed
            // name is what the handler receives.
            itemName = itemName.Trim();
            if (String.IsNullOrEmpty(itemName))
                throw new ArgumentException("An item name must not be empty.");
            if (_name2ItemTypeMap.ContainsKey(itemName))
                throw new ArgumentException(String.Format("An item with the name {0} does already exist.", itemName), "itemName");

            // The handler's result is cast to ItemType. A result of another reference type throws
            // InvalidCastException here, before anything is inserted.
            ItemType newItem = (ItemType)OnCreateNamedItem(itemName);

            InsertItem(newItem, insertAtRootList);

            return newItem;
        }

        /// <summary>
        /// When insertAtRootList is false, the item can be found by name but does not appear in
        /// Items. The key is newItem.Name exactly as the item reports it.
        /// </summary>
        public void InsertItem(ItemType newItem, Boolean insertAtRootList)
        {
            if (insertAtRootList)
                _items.Add(newItem);
            _name2ItemTypeMap.Add(newItem.Name, newItem);
        }

        public void MoveItem(ItemType newItem, int newIndex)
        {
            // Only root-list items can be moved. newIndex must be a valid position in Items, or
            // Move throws.
            int oldIndex = _items.IndexOf(newItem);
            if (oldIndex == -1)
                throw new ArgumentException("The specified item is not in this list.");
            _items.Move(oldIndex, newIndex);
        }



        public void RenameItem(String oldName, String newName)
        {
            if (oldName == null)
                throw new ArgumentNullException("oldName");
            if (newName == null)
                throw new ArgumentNullException("newName");

            oldName = oldName.Trim();
            newName = newName.Trim();

            if (String.IsNullOrEmpty(oldName) || String.IsNullOrEmpty(newName))
                throw new ArgumentException("An item name must not be empty.");

            // Rejects any character that Path refuses in a path or a file name; the next check
            // rejects dots as well.
            if (newName.Intersect(Path.GetInvalidPathChars()).Any() || newName.Intersect(Path.GetInvalidFileNameChars()).Any())
                throw new ArgumentException(String.Format("The item name {0} contains invalid characters.", newName));

            if (newName.Contains('.'))
                throw new ArgumentException("Dot is an invalid character.");

            if (!_name2ItemTypeMap.ContainsKey(oldName))
                throw new ArgumentException(String.Format("The item name {0} doesn't exist.", oldName));
            if (_name2ItemTypeMap.ContainsKey(newName))
                throw new ArgumentException(String.Format("The item name {0} already exists.", newName));

            // The item object is renamed in place and then rekeyed, so its position in Items stays
            // the same.
            ItemType item = _name2ItemTypeMap[oldName];
            item.SetName(newName);
            _name2ItemTypeMap.Remove(oldName);
            _name2ItemTypeMap.Add(newName, item);
            
        }

        /// <summary>
        /// Removal looks the item up by its current Name. A name missing from the dictionary is
        /// ignored, and so is an item missing from Items.
        /// </summary>
        public void RemoveItem(ItemType item, Boolean removeFromRootList)
        {
            _name2ItemTypeMap.Remove(item.Name);
            if (removeFromRootList)
                _items.Remove(item);
        }

        /// <summary>
        /// Returns null for an unknown name. A null itemName makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public ItemType GetItemByName(String itemName)
        {
            ItemType result = default(ItemType);

            if (_name2ItemTypeMap.TryGetValue(itemName, out result))
                return result;
            else
                return default(ItemType);
        }
    }
}
