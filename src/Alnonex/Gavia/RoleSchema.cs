/*
 * Keeps the named list of entity roles for one document type, mirrors that list into an optional
 * role detection method, and prepares and runs that method's training. A schema flagged as derived
 * reads its roles, and depending on its UseParent flags also its detection method, default entity
 * type and page limits, from the schema with the same name on the parent document type. Add,
 * remove and rename are refused on a derived schema; the base schema applies each change to itself
 * and then recursively to the same-named schema on every child document type. The internal
 * constructor and GetRoleSchemaData convert to and from the persisted _EntityRoleDefinitionData,
 * and LoadEntityRoleDetection then feeds stored state into the recreated method. Training first
 * labels the words of each training document in parallel from field, subfield and entity markup,
 * then sets page limits, and finally hands the documents plus any snippets to the detection
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using Alnonex.Gavia.DB;
using System.Collections;

namespace Alnonex.Gavia
{
    /// <summary>
    /// This class holds is the container for the role names and the <see cref="IEntityRoleDetection"/> instance
    /// that is responsible for the role detection
    /// </summary>
    public class RoleSchema : INamedItem, IRoleSchema
    {
        /// <summary>
        /// Schema name; it is also the key used to find the same-named schema on parent and child
        /// document types and to match RoleSchemaNames and RoleMatches entries during training.
        /// </summary>
        private string _name;
        /// <summary>
        /// When true, Roles, ContainsRoleName and the role lookups all delegate to the parent
        /// document type's schema, and the role editing methods throw.
        /// </summary>
        private bool _isDerived;
        private DocumentType _ownerDocumentType;
        /// <summary>
        /// The role list owned by this schema; on derived schemas it is kept in step by the
        /// propagation helpers even though reads go to the parent.
        /// </summary>
        private ObservableCollection<EntityRole> _entityRoles;
        /// <summary>
        /// Read-only wrapper over _entityRoles, created once in each constructor, so it reflects
        /// later additions and removals without being rebuilt.
        /// </summary>
        private ReadOnlyObservableCollection<EntityRole> _readOnlyEntityRoles;
        private string _defaultRoleName;
        /// <summary>
        /// The detection method; when null, IsDefined is false, Train throws and role edits are not
        /// mirrored anywhere.
        /// </summary>
        private IEntityRoleDetection _entityRoleDetection;
        /// <summary>
        /// The setter below can only store true on a derived schema; the loading constructor stores
        /// whatever the data holds.
        /// </summary>
        private bool _useParentRoleDetection;
        private string _defaultEntityType;
        private Guid _guid;
        private bool _useParentPageLimitation;
        /// <summary>
        /// Starts as true for new schemas; the loading constructor overwrites it from the stored
        /// data.
        /// </summary>
        private bool _aggregateTrainset = true;
        private PageLimitation _pageLimitation;
        /// <summary>
        /// -1 on a new schema; the loading constructor also maps a missing stored value to -1.
        /// </summary>
        private int _startPagesCount;
        private int _endPagesCount;

        /// <summary>
        /// Called when the RoleSchema has been renamed successfully
        /// </summary>
        public event ItemRenamed OnItemRenamed;

        #region Creation / serialization
        /// <summary>
        /// Creates an empty schema with a fresh Guid, start count -1 and end count 0; there is no
        /// detection method until InitializeEntityRoleDetection is called.
        /// </summary>
        public RoleSchema(string name, DocumentType ownerDocumentType)
        {
            _name = name;
            _ownerDocumentType = ownerDocumentType;
            _entityRoles = new ObservableCollection<EntityRole>();
            _readOnlyEntityRoles = new ReadOnlyObservableCollection<EntityRole>(_entityRoles);
            _guid = Guid.NewGuid();
            _startPagesCount = -1;
            _endPagesCount = 0;
        }

        /// <summary>
        /// Rebuilds a schema from persisted data; the stored roles are copied into a new observable
        /// collection and the detection method is recreated by name through MethodFactory.
        /// </summary>
        internal RoleSchema(string name, DocumentType ownerDocumentType, _EntityRoleDefinitionData tfData)
        {
            _name = name;
            _isDerived = tfData.IsDerived;
            _ownerDocumentType = ownerDocumentType;
            _entityRoles = new ObservableCollection<EntityRole>(tfData.Roles);
            _readOnlyEntityRoles = new ReadOnlyObservableCollection<EntityRole>(_entityRoles);
            _defaultRoleName = tfData.DefaultRoleName;
            // With no stored method name the detection stays null, which is how a schema saved
            // without a method round-trips through GetRoleSchemaData.
            if (!string.IsNullOrEmpty(tfData.EntityRoleDetectionMethodName))
            {
                try
                {
                    _entityRoleDetection = MethodFactory.CreateEntityRoleDetection(tfData.EntityRoleDetectionMethodName);
                    // The back-reference is set right after creation so the method is bound to
                    // this schema before LoadEntityRoleDetection feeds it state.
                    _entityRoleDetection.OwnerRoleSchema = this;
                }
                catch (ArgumentException ex)
                {
                    // When the project tolerates load errors, the failure becomes a load warning
                    // naming the document type, method and schema, and loading continues with a
                    // null detection method, so IsDefined reports false.
                    if (_ownerDocumentType.OwnerProject.IgnoreLoadErrors)
                    {
                        // Don't load the role detection to allow us the load invalid project
                        ProjectLoadWarning loadWarning = new ProjectLoadWarning(
                            _ownerDocumentType.CombinedDisplayName,
                            tfData.EntityRoleDetectionMethodName,
                            _name,
                            ex.Message);
                        _ownerDocumentType.OwnerProject.AddLoadWarning(loadWarning);
                    }
                    else
                    {
                        // Without IgnoreLoadErrors the ArgumentException propagates unchanged and
                        // the project load fails.
                        throw;
                    }
                }
            }
            _useParentRoleDetection = tfData.UseParentRoleDetection;
            _aggregateTrainset = tfData.AggregateTrainset;
            _defaultEntityType = tfData.DefaultEntityType;
            _useParentPageLimitation = tfData.UseParentPageLimitation;
            _pageLimitation = (PageLimitation)tfData.PageLimitation;
            // A missing stored count becomes -1; note that a schema made by the public constructor
            // starts with an end count of 0 instead.
            _startPagesCount = !tfData.StartPagesCount.HasValue ? -1 : tfData.StartPagesCount.Value;
            _endPagesCount = !tfData.EndPagesCount.HasValue ? -1 : tfData.EndPagesCount.Value;
            _guid = tfData.Guid;
            if (Guid.Empty == _guid)
            {
                _guid = Guid.NewGuid(); // Assign a new guid for old/corrupt project with a empty guid
            }
        }

        /// <summary>
        /// Produces the persisted form from the raw fields, not the parent-resolved property
        /// values, so a derived schema saves its own limits and default entity type. The role list
        /// is copied into a new List so later edits do not change the returned data.
        /// IsPolaritySchema is written as false.
        /// </summary>
        internal _EntityRoleDefinitionData GetRoleSchemaData(string internalName)
        {
            _EntityRoleDefinitionData tfData = new _EntityRoleDefinitionData();
            tfData.Name = Name;
            tfData.IsDerived = _isDerived;
            tfData.Roles = new List<EntityRole>(_entityRoles);
            tfData.DefaultRoleName = _defaultRoleName;
            tfData.IsPolaritySchema = false;
            tfData.UseParentRoleDetection = _useParentRoleDetection;
            tfData.AggregateTrainset = _aggregateTrainset;
            tfData.DefaultEntityType = _defaultEntityType;
            tfData.InternalName = internalName;
            tfData.Guid = _guid;
            tfData.UseParentPageLimitation = _useParentPageLimitation;
            tfData.PageLimitation = (int)_pageLimitation;
            tfData.StartPagesCount = _startPagesCount;
            tfData.EndPagesCount = _endPagesCount;
            // The method name is only written when a method exists, which lets the loading
            // constructor skip creation when it reads an empty name.
            if (_entityRoleDetection != null)
            {
                tfData.EntityRoleDetectionMethodName = _entityRoleDetection.MethodName;
            }
            return tfData;
        }

        /// <summary>
        /// Wrapper for Load on <see cref="EntityRoleDetection"/>
        /// </summary>
        internal void LoadEntityRoleDetection(Stream inputStream)
        {
            // Does nothing when no method exists, for example after a load warning left the
            // detection null.
            if (_entityRoleDetection != null)
            {
                _entityRoleDetection.Load(inputStream);
            }
        }
        #endregion

        /// <summary>
        /// Gets the name of the given role schema.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            // Only reachable through INamedItem.SetName; the event fires after the new name is
            // stored, and no validation is done here.
            private set
            {
                _name = value;
                if (OnItemRenamed != null)
                {
                    OnItemRenamed(_name);
                }
            }
        }

        /// <summary>
        /// Explicit interface implementation, so renaming requires a reference typed as INamedItem.
        /// </summary>
        void INamedItem.SetName(string newName)
        {
            Name = newName;
        }

        /// <summary>
        /// Indicates whether the RoleSchema is a derived one or not
        /// </summary>
        public bool IsDerived
        {
            get { return _isDerived; }
            internal set { _isDerived = value; }
        }

        /// <summary>
        /// Gets the document type which possess the RoleSchema
        /// </summary>
        public DocumentType OwnerDocumentType
        {
            get { return _ownerDocumentType; }
        }

        /// <summary>
        /// Returns the already defined entity roles 
        /// </summary>
        public ReadOnlyObservableCollection<EntityRole> Roles
        {
            get
            {
                // A derived schema returns the parent's collection, and that call recurses again
                // if the parent is derived too, until a non-derived schema is reached; it needs a
                // parent document type that has a schema with this name.
                if (_isDerived)
                {
                    return _ownerDocumentType.Parent.GetRoleSchemaByName(_name).Roles;
                }
                return _readOnlyEntityRoles;
            }
        }

        /// <summary>
        /// Gets or sets the name of the default entity role to be used if no role can be detected
        /// </summary>
        public string DefaultRoleName
        {
            get { return _defaultRoleName; }
            set
            {
                // Null or empty clears the default. Any other value must match a role in this
                // schema's own list with case-sensitive Equals: with roles Buyer and Seller,
                // "Buyer" is accepted and "buyer" throws.
                if (!string.IsNullOrEmpty(value)
                    && _entityRoles.FirstOrDefault(e => e.Name.Equals(value)) == null)
                {
                    throw new ArgumentException(string.Format("The value '{0}' is not a valid default role name.", value));
                }
                _defaultRoleName = value;
            }
        }

        /// <summary>
        /// Inidicates, whether the role detection defined for the document type 
        /// or for the parent should be used.
        /// </summary>
        /// <remarks>
        /// This setting is only honored for derived role schemas
        /// </remarks>
        public bool UseParentRoleDetection
        {
            get
            {
                return _useParentRoleDetection;
            }
            set
            {
                // A non-derived schema always ends up with false, so IsDerived should be set
                // before this property when both change.
                if (IsDerived)
                {
                    _useParentRoleDetection = value;
                }
                else
                {
                    // Use own role detection by definition
                    _useParentRoleDetection = false;
                }
            }
        }

        /// <summary>
        /// Indicates whether an entity role detection has been defined for this type
        /// </summary>
        public bool IsDefined
        {
            get
            {
                // Looks only at this schema's own method, not at the one GetActiveRoleDetection
                // would resolve through the parent.
                return (_entityRoleDetection != null);
            }
        }

        /// <summary>
        /// Gets the unique id of the given role schema
        /// </summary>
        public Guid Guid
        {
            get { return _guid; }
        }

        /// <summary>
        /// Gets or sets the name of the default output entity type to be used if no output entity can be detected
        /// </summary>
        public string DefaultEntityType
        {
            get
            {
                // The parent value is used only when derived, UseParentRoleDetection is set and a
                // parent exists; UseParentPageLimitation plays no part here, and the setter always
                // stores locally.
                if (_isDerived && _useParentRoleDetection && _ownerDocumentType.Parent != null)
                {
                    RoleSchema rs = _ownerDocumentType.Parent.GetRoleSchemaByName(_name);
                    return rs.DefaultEntityType;
                }
                return _defaultEntityType;
            }
            set
            {
                _defaultEntityType = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the training set aggregates the training samples from the role schema 
        /// field markups into a holistic training set or a sequential one
        /// </summary>
        public bool AggregateTrainset
        {
            get
            {
                return _aggregateTrainset;
            }
            set
            {
                _aggregateTrainset = value;
            }
        }

        /// <summary>
        /// Inidicates, whether the page limitation defined for the document type 
        /// or for the parent should be used.
        /// </summary>
        /// <remarks>
        /// This setting is only honored for derived role schemas
        /// </remarks>
        public bool UseParentPageLimitation
        {
            get
            {
                return _useParentPageLimitation;
            }
            set
            {
                if (IsDerived)
                {
                    _useParentPageLimitation = value;
                }
                else
                {
                    // Use own page limitation by definition
                    _useParentPageLimitation = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the custom page limitation
        /// </summary>
        public PageLimitation PageLimitation
        {
            get
            {
                // Either parent flag on a derived schema with a parent makes the getter return the
                // parent's value; the setter still stores locally, so a value set here is shadowed
                // while those flags hold.
                if (_ownerDocumentType.Parent != null && _isDerived)
                {
                    if (_useParentRoleDetection || _useParentPageLimitation)
                    {
                        // Grab the automatic limits from our parent if we assume a derived role schema
                        RoleSchema rs = _ownerDocumentType.Parent.GetRoleSchemaByName(_name);
                        return rs.PageLimitation;
                    }
                }
                return _pageLimitation;
            }
            set
            {
                _pageLimitation = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages to check for the role schema
        /// </summary>
        public int StartPagesCount
        {
            get
            {
                // Example: a derived schema with UseParentPageLimitation true, its own count 2 and
                // the parent's count 5 returns 5; with both flags false it returns 2.
                if (_ownerDocumentType.Parent != null && _isDerived)
                {
                    if (_useParentRoleDetection || _useParentPageLimitation)
                    {
                        // Grab the automatic limits from our parent if we assume a derived role schema
                        RoleSchema rs = _ownerDocumentType.Parent.GetRoleSchemaByName(_name);
                        return rs.StartPagesCount;
                    }
                }
                return _startPagesCount;
            }
            set
            {
                _startPagesCount = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages to check for the role schema
        /// </summary>
        public int EndPagesCount
        {
            get
            {
                // Same resolution rule as StartPagesCount, applied to the end count.
                if (_ownerDocumentType.Parent != null && _isDerived)
                {
                    if (_useParentRoleDetection || _useParentPageLimitation)
                    {
                        // Grab the automatic limits from our parent if we assume a derived role schema
                        RoleSchema rs = _ownerDocumentType.Parent.GetRoleSchemaByName(_name);
                        return rs.EndPagesCount;
                    }
                }
                return _endPagesCount;
            }
            set
            {
                _endPagesCount = value;
            }
        }

        /// <summary>
        /// Adds a role name to the current role schema
        /// </summary>
        public void AddRoleName(string newName)
        {
            // Edits are only allowed on the non-derived schema; derived schemas receive the change
            // through the child propagation below.
            if (_isDerived)
            {
                throw new ArgumentException("Cannot edit role names for a derived RoleSchema");
            }

            // Blank or whitespace-only names are rejected; unlike RenameRoleName the name is not
            // trimmed and characters are not checked.
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }

            // Duplicate check is case-sensitive, so "Buyer" and "buyer" can coexist.
            if (_entityRoles.FirstOrDefault(e => e.Name.Equals(newName)) != null)
            {
                throw new ArgumentException("The specified role name already exists.");
            }

            // New ID is one above the current maximum, or 0 for an empty list. With IDs 0 and 3
            // the new role gets 4; if role 3 is removed first, the next role gets 1.
            int newRoleID = 0;
            if (_entityRoles.Count > 0)
            {
                newRoleID = _entityRoles.Max(r => r.ID) + 1;
            }
            // The own list is updated first, then every descendant document type's schema receives
            // the same name and ID, keeping IDs identical across the hierarchy.
            InternalAddRoleName(newName, newRoleID);
            AddRoleNameOnChildDocumentTypes(newName, newRoleID);
        }

        /// <summary>
        /// Performs no validation, so both the public add and the child propagation can use it; the
        /// role is mirrored into the detection method when one exists.
        /// </summary>
        private void InternalAddRoleName(string newName, int newRoleID)
        {
            _entityRoles.Add(new EntityRole(newName, newRoleID));
            if (_entityRoleDetection != null)
            {
                RoleData roleData = new RoleData();
                roleData.Name = newName;
                roleData.ID = newRoleID;
                _entityRoleDetection.AddEntityRole(roleData);
            }
        }

        /// <summary>
        /// Removes a role name from the current role schema
        /// </summary>
        /// <param name="roleName">The role name that should be removed.</param>
        public void RemoveRoleName(string roleName)
        {
            if (_isDerived)
            {
                throw new ArgumentException("Cannot remove role names for a derived RoleSchema");
            }

            // Blank names are rejected before the existence check.
            if (string.IsNullOrWhiteSpace(roleName))
            {
                throw new ArgumentNullException("roleName");
            }

            // For a non-derived schema this checks the own list with case-sensitive matching.
            if (!ContainsRoleName(roleName))
            {
                throw new ArgumentException("The specified role name does not exist.");
            }

            // Removal from this schema happens before the child schemas are visited.
            InternalRemoveRoleName(roleName);
            RemoveRoleNameOnChildDocumentTypes(roleName);
        }

        private void InternalRemoveRoleName(string roleName)
        {
            // Returns without action when the role is absent, so a child schema lacking the role
            // is simply skipped during propagation.
            EntityRole roleToRemove = _entityRoles.FirstOrDefault(e => e.Name.Equals(roleName));
            if (roleToRemove == null)
            {
                return;
            }

            // First remove all referenced project items since we must first validate and maybe cancel the operation
            OwnerDocumentType.RemoveReferencedProjectItem(
                ProjectItemType.RoleName,
                string.Format("{0}.{1}", _name, roleName),
                true);
            // Reached only if the RemoveReferencedProjectItem call above returned normally; the
            // referenced items are identified by the key schema.role, for example Parties.Buyer
            // for schema Parties and role Buyer.
            _entityRoles.Remove(roleToRemove);
            // A removed default role leaves the schema with no default rather than a dangling
            // name.
            if (roleName == _defaultRoleName)
            {
                _defaultRoleName = null;
            }
            if (_entityRoleDetection != null)
            {
                // The detection method is told by role ID, not by name.
                _entityRoleDetection.DeleteEntityRole(roleToRemove.ID);
            }
        }

        /// <summary>
        /// Renames a role name within the current role schema
        /// </summary>
        /// <param name="oldName">The old role name</param>
        /// <param name="newName">The new role name that will be trimmed</param>
        public void RenameRoleName(string oldName, string newName)
        {
            if (_isDerived)
            {
                throw new ArgumentException("Cannot edit role names for a derived RoleSchema");
            }

            // The old name is checked before the new one; on a non-derived schema this looks at
            // the own list.
            if (!ContainsRoleName(oldName))
            {
                throw new ArgumentException("The specified old role name does not exist.");
            }
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }
            // Whitespace around the new name is dropped before the duplicate and character checks,
            // e.g. "  Seller " is stored as "Seller".
            string newNameTrimmed = newName.Trim();
            if (ContainsRoleName(newNameTrimmed))
            {
                throw new ArgumentException("The specified new role name already exists.");
            }

            // Intersect treats the string as a sequence of characters, so any single character
            // that is invalid in a path or file name rejects the name.
            if (newNameTrimmed.Intersect(Path.GetInvalidPathChars()).Any()
                || newNameTrimmed.Intersect(Path.GetInvalidFileNameChars()).Any())
            {
                throw new ArgumentException(string.Format("The role name {0} contains invalid characters.", newNameTrimmed));
            }

            // A dot is refused as well; the removal path builds schema.role keys with a dot as
            // separator.
            if (newNameTrimmed.Contains('.'))
            {
                throw new ArgumentException("Dot is an invalid character.");
            }

            // Own list first, then every descendant schema with the same name.
            InternalRenameRoleName(oldName, newNameTrimmed);
            RenameRoleNameOnChildDocumentTypes(oldName, newNameTrimmed);
        }

        private void InternalRenameRoleName(string oldName, string newName)
        {
            // Assumes the old name is present in this list, which RenameRoleName has checked for
            // the base schema; the EntityRole object is renamed in place, so its ID is kept.
            _entityRoles.FirstOrDefault(e => e.Name.Equals(oldName)).Name = newName;
            // The schema name goes along with both names so referenced items can be matched to
            // this schema.
            ProjectItemInformation itemInformation = new ProjectItemInformation(oldName, newName, _name);
            _ownerDocumentType.AdjustReferencedProjectItem(
                ProjectItemType.RoleName, itemInformation, false);
            if (_entityRoleDetection != null)
            {
                // The detection method is renamed by name, unlike removal which goes by ID.
                _entityRoleDetection.RenameEntityRole(oldName, newName);
            }
        }

        /// <summary>
        /// Checks, whether a role name with the given name already exists.
        /// </summary>
        /// <param name="roleName">The role name which should be checked.</param>
        public bool ContainsRoleName(string roleName)
        {
            if (_isDerived)
            {
                // A derived schema answers from the parent's schema, recursing until a non-derived
                // schema is reached.
                return _ownerDocumentType.Parent.GetRoleSchemaByName(_name).ContainsRoleName(roleName);
            }
            else
            {
                if (_entityRoles.FirstOrDefault(e => e.Name.Equals(roleName)) == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        #region Helper methods for role name/ID changes
        /// <summary>
        /// Entry point that starts the recursive walk at this schema's own document type.
        /// </summary>
        private void AddRoleNameOnChildDocumentTypes(string newRoleName, int newRoleID)
        {
            AddRoleNameOnChildDocumentTypes(newRoleName, newRoleID, _ownerDocumentType);
        }

        /// <summary>
        /// Depth-first walk: each child's same-named schema gets the role through the internal
        /// method, which skips the derived check, and then that child's children are visited. Every
        /// descendant must have a schema with this name.
        /// </summary>
        private void AddRoleNameOnChildDocumentTypes(string newRoleName, int newRoleID, DocumentType currentDocType)
        {
            foreach (DocumentType docType in currentDocType.ChildDocumentTypes)
            {
                docType.GetRoleSchemaByName(_name).InternalAddRoleName(newRoleName, newRoleID);
                AddRoleNameOnChildDocumentTypes(newRoleName, newRoleID, docType);
            }
        }

        private void RemoveRoleNameOnChildDocumentTypes(string roleName)
        {
            RemoveRoleNameOnChildDocumentTypes(roleName, _ownerDocumentType);
        }

        /// <summary>
        /// Same walk for removal; each child also removes its own references to the role and clears
        /// its default if needed.
        /// </summary>
        private void RemoveRoleNameOnChildDocumentTypes(string roleName, DocumentType currentDocType)
        {
            foreach (DocumentType docType in currentDocType.ChildDocumentTypes)
            {
                docType.GetRoleSchemaByName(_name).InternalRemoveRoleName(roleName);
                RemoveRoleNameOnChildDocumentTypes(roleName, docType);
            }
        }

        private void RenameRoleNameOnChildDocumentTypes(string oldName, string newName)
        {
            RenameRoleNameOnChildDocumentTypes(oldName, newName, _ownerDocumentType);
        }

        /// <summary>
        /// Same walk for renaming; each child renames in place and adjusts its own referenced
        /// items.
        /// </summary>
        private void RenameRoleNameOnChildDocumentTypes(string oldName, string newName, DocumentType currentDocType)
        {
            foreach (DocumentType docType in currentDocType.ChildDocumentTypes)
            {
                docType.GetRoleSchemaByName(_name).InternalRenameRoleName(oldName, newName);
                RenameRoleNameOnChildDocumentTypes(oldName, newName, docType);
            }
        }
        #endregion

        /// <summary>
        /// Replaces the role list of the child document type's same-named schema with this schema's
        /// roles.
        /// </summary>
        public void UpdateRoleSchemaOnChildDocumentType(DocumentType childDocumentType)
        {
            childDocumentType.GetRoleSchemaByName(_name).CopyRoleNames(this);
        }

        /// <summary>
        /// Copies role names from a parent role schema into the current one
        /// </summary>
        private void CopyRoleNames(RoleSchema parentRoleSchema)
        {
            // The child list is emptied and refilled with new EntityRole objects, so parent and
            // child never share role instances. Roles resolves through the parent if this source
            // schema is derived itself.
            _entityRoles.Clear();
            foreach (EntityRole childRoleName in parentRoleSchema.Roles)
            {
                _entityRoles.Add(new EntityRole(childRoleName.Name, childRoleName.ID));
            }
            if (_entityRoleDetection != null)
            {
                // The detection method's roles are rebuilt from the copied list so they match the
                // new names and IDs.
                _entityRoleDetection.ClearEntityRoles();
                foreach (EntityRole childRoleName in _entityRoles)
                {
                    RoleData roleData = new RoleData();
                    roleData.Name = childRoleName.Name;
                    roleData.ID = childRoleName.ID;
                    _entityRoleDetection.AddEntityRole(roleData);
                }
            }
        }

        /// <summary>
        /// Gets the Entity role that is assigned to the given name or null, if it has not been found
        /// </summary>
        public EntityRole GetEntityRoleByName(string roleName)
        {
            if (_isDerived)
            {
                // Derived schemas answer from the parent's list; the result is null when no role
                // has that name, with case-sensitive matching.
                return _ownerDocumentType.Parent.GetRoleSchemaByName(_name).GetEntityRoleByName(roleName);
            }
            return _entityRoles.FirstOrDefault(r => r.Name.Equals(roleName));
        }

        /// <summary>
        /// Gets the Entity role that is assigned to the given ID or null, if it has not been found
        /// </summary>
        public EntityRole GetEntityRoleByID(int roleID)
        {
            if (_isDerived)
            {
                // Same delegation as GetEntityRoleByName, matching on ID.
                return _ownerDocumentType.Parent.GetRoleSchemaByName(_name).GetEntityRoleByID(roleID);
            }
            return _entityRoles.FirstOrDefault(r => r.ID.Equals(roleID));
        }

        /// <summary>
        /// Gets the role detection method for this entity role schema
        /// </summary>
        public IEntityRoleDetection EntityRoleDetection
        {
            get
            {
                return _entityRoleDetection;
            }
        }

        /// <summary>
        /// Gets the role detection method that should be used for this role schema
        /// </summary>
        public IEntityRoleDetection GetActiveRoleDetection()
        {
            // Follows the parent chain while each level is derived and uses parent detection; the
            // result can be null when the resolved schema has no method.
            if (_isDerived && _useParentRoleDetection)
            {
                return _ownerDocumentType.Parent.GetRoleSchemaByName(_name).GetActiveRoleDetection();
            }
            return _entityRoleDetection;
        }

        /// <summary>
        /// Initializes the entity role detection with a given method
        /// </summary>
        public void InitializeEntityRoleDetection(IEntityRoleDetection newMethod)
        {
            // The old method's back-reference is cleared first, so it no longer points at this
            // schema after being replaced.
            if (_entityRoleDetection != null)
            {
                _entityRoleDetection.OwnerRoleSchema = null;
            }
            // Passing null removes detection entirely; IsDefined then returns false and Train
            // throws.
            _entityRoleDetection = newMethod;
            if (_entityRoleDetection != null)
            {
                _entityRoleDetection.OwnerRoleSchema = this;
                // The new method's roles are rebuilt from this schema's own list, not from the
                // parent-resolved Roles.
                _entityRoleDetection.ClearEntityRoles();
                foreach (EntityRole childRoleName in _entityRoles)
                {
                    RoleData roleData = new RoleData();
                    roleData.Name = childRoleName.Name;
                    roleData.ID = childRoleName.ID;
                    _entityRoleDetection.AddEntityRole(roleData);
                }
            }
        }

        /// <summary>
        /// Trains the current role schema with the given training documents
        /// </summary>
        public void Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
        {
            // Order matters: labeling must finish before the page-limit steps, because their
            // predicate reads the TrainedRoleID values that labeling writes.
            if (_entityRoleDetection == null)
            {
                throw new ArgumentException("InitializeEntityRoleDetection must be called before.");
            }

            if (_ownerDocumentType == null)
            {
                throw new ArgumentNullException("docType", "must call SetOwnerDocumentType()");
            }

            // A true result means the progress callback cancelled; training then stops before page
            // limits or the detection method are touched.
            if (InitializeTrainingLabels(trainingDocuments, progressCallback))
            {
                return;// Training canceled
            }

            // Set the page limits on the role schema
            PageLimitHelper.SetAutomaticPageLimits(
                this, trainingDocuments, (trainedWord) => { return isFirstWordTrained(trainedWord); });

            // Report page limit conflicts
            PageLimitHelper.ReportConflicts(
                this, trainingDocuments, (trainedWord) => { return isFirstWordTrained(trainedWord); });

            // Trim trainset and Determine total training samples
            PageLimitHelper.InitializePageLimits(this, trainingDocuments);

            // Settings come from the detection method itself and carry this schema's name.
            IRoleSchemaDetectionTrainingSettings trainingSettings = _entityRoleDetection.CreateTrainingSettings();
            trainingSettings.SchemaName = this.Name;

            // Snippets are optional; when given they are appended after the documents, but they
            // skip labeling and the page-limit steps and reach only the detection method.
            int numOfTrainingDocs = trainingDocuments.Count;
            if (trainingSnippets != null)
            {
                numOfTrainingDocs += trainingSnippets.Count;
            }

            List<Document> mergedTrainingDocs = new List<Document>(numOfTrainingDocs);
            mergedTrainingDocs.AddRange(trainingDocuments);
            if (trainingSnippets != null)
            {
                mergedTrainingDocs.AddRange(trainingSnippets);
            }

            // Train role detection
            _entityRoleDetection.Train(mergedTrainingDocs, trainingSettings, progressCallback);
        }

        /// <summary>
        /// Initializes the training labels which includes propagation to field category details
        /// </summary>
        public bool InitializeTrainingLabels(IList<Document> trainingDocuments, TrainingProgressCallback progressCallback)
        {
            // Time and UI performance at stake...
            int total = trainingDocuments.Count;
            // Counts how many progress reports have been made; it is passed to the callback and
            // then incremented.
            int completed = 0;
            // One task per training document, each started at once; the list shrinks as tasks
            // complete.
            List<Task<int>> tasks = new List<Task<int>>(trainingDocuments.Count);
            CancellationTokenSource ts = new CancellationTokenSource();
            // The token is passed to each task and also read inside its body, so tasks that have
            // not started when cancellation arrives are skipped and started ones return early.
            CancellationToken ct = ts.Token;

            for (int i = 0; i < trainingDocuments.Count; i++)
            {
                // The document is copied into a local inside the loop, so each task's closure
                // captures its own document and not the loop variable.
                Document doc = trainingDocuments[i];
                Task<int> t = new Task<int>(() =>
                {
                    // Cancellation is only checked before a document starts; a document already
                    // being labeled runs to the end.
                    if (ct.IsCancellationRequested)
                    {
                        return 0;
                    }
                    else
                    {
                        InitializeTrainingLabels(doc);
                        return 1;
                    }
                }, ct);
                tasks.Add(t);
                t.Start();
            }

            // One document per iteration
            while (tasks.Count > 0)
            {
                if (progressCallback != null)
                {
                    // The callback is asked before each wait and returns true to cancel. With
                    // three documents it is called with counts 0, 1 and 2, then the loop ends.
                    if (progressCallback(
                            "Preparing training data", 
                            TrainingProgressStatus.PrepareDocuments, 
                            completed++,
                            total))
                    {
                        if (tasks.Count > 0)
                        {
                            // Start canceling as soon as possible
                            ts.Cancel();

                            // Additional WaitAll necessary for exception handling since in WaitAny
                            // multiple codes exceptions would bubble up
                            try
                            {
                                // All tasks are awaited after cancelling so none is still changing
                                // words when the method returns; their cancellation or failure
                                // exceptions are swallowed here.
                                Task.WaitAll(tasks.ToArray());
                            }
                            catch (TaskCanceledException)
                            { }
                            catch (AggregateException)
                            { }
                        }

                        // Training was cancelled, don't change anything
                        return true;
                    }
                }

                // ToArray keeps the list order, so the returned index also addresses the same task
                // in the tasks list.
                int taskIndex = Task.WaitAny(tasks.ToArray());
                Task<int> completedTask = tasks[taskIndex];
                // Reading Result rethrows a task failure wrapped in an AggregateException; the
                // catch cancels the other tasks and rethrows the inner exception, which is the
                // wrapping Exception from the per-document method.
                try
                {
                    // In .net the exception occurs not until the state is examined
                    int result = completedTask.Result;
                }
                catch (Exception ex)
                {
                    // Stop the remaining tasks
                    ts.Cancel();

                    // In case if have a bug in the code, prevent the AggregateException and let the caller
                    // process some readable InnerException
                    if (ex.InnerException != null)
                    {
                        throw ex.InnerException;
                    }
                    else
                    {
                        throw;
                    }
                }
                // The finished task is removed so the loop ends when all documents are done.
                tasks.RemoveAt(taskIndex);
            }
            // False means every document was labeled without cancellation.
            return false;
        }

        /// <summary>
        /// Labels one document for this schema: the owner type resets it and runs its content
        /// locators, all word training state is cleared, then fields and subfields that use this
        /// schema are labeled, entity types are written, and finally entities of mapped types are
        /// labeled. trainedFieldValues is shared so an entity whose normalized text matches a
        /// labeled field is not labeled again.
        /// </summary>
        private DocumentStatistics InitializeTrainingLabels(Document trainingDocument)
        {
            try
            {
                DocumentStatistics trainingStats = new DocumentStatistics();
                _ownerDocumentType.ResetDocument(trainingDocument, true);
                _ownerDocumentType.ExecuteContentLocatorsForTraining(trainingDocument, null);
                ResetAllWordsForTraining(trainingDocument);

                HashSet<string> trainedFieldValues = new HashSet<string>();

                foreach (FieldCategory externalTrainedCategory in trainingDocument.FieldCategories)
                {
                    // Set when the category itself or any of its subfield categories lists this
                    // schema by name.
                    bool currentlyEvaluatedCategory = false;

                    // Determine if current field category contains roles and if UseFieldLabelsForTraining is true
                    bool fieldUsingSchema = false;
                    bool useFieldsForTraining = false;
                    bool subfieldUsingSchema = false;
                    HashSet<string> subfieldsAssigned = new HashSet<string>();

                    // This means field level
                    if (externalTrainedCategory.RoleSchemaNames != null 
                        && externalTrainedCategory.RoleSchemaNames.Contains(_name))
                    {
                        currentlyEvaluatedCategory = true;
                        fieldUsingSchema = true;
                        useFieldsForTraining = true;
                    }

                    // Additionally, this classfication might hold some specific subfield assignments
                    if (externalTrainedCategory.SubfieldCategories != null)
                    {
                        foreach (SubfieldCategory subfieldCat in externalTrainedCategory.SubfieldCategories)
                        {
                            if (subfieldCat.RoleSchemaNames != null 
                                && subfieldCat.RoleSchemaNames.Contains(_name))
                            {
                                currentlyEvaluatedCategory = true;
                                subfieldUsingSchema = true;
                                // Records the subfield names whose categories use this schema;
                                // subfields are later matched against these names.
                                subfieldsAssigned.Add(subfieldCat.SubfieldName);
                            }
                        }
                    }

                    if (currentlyEvaluatedCategory)
                    {
                        // Propagate the role if specified at field level
                        if (fieldUsingSchema && useFieldsForTraining)
                        {
                            // Each field is labeled from its first location only; without a role
                            // match for this schema the label ID stays -2.
                            foreach (Field specifiedField in externalTrainedCategory.Fields)
                            {
                                EntityRoleMatch roleMatch = GetRoleMatchFromField(specifiedField);
                                EntityLocation firstLocation = specifiedField.Locations.FirstOrDefault();
                                if (firstLocation != null)
                                {
                                    LabelWordsInTrainedLocation(
                                        trainingStats, trainedFieldValues, specifiedField.Text, roleMatch, firstLocation);
                                }
                            }
                        }

                        // Propagate the roles down to the subfields from the parent field if it has been
                        // classified or if it hasn't any specific roles defined
                        if (subfieldUsingSchema)
                        {
                            // Runs when any subfield category uses this schema; only subfields
                            // whose name was recorded above are labeled.
                            foreach (Field externalCategoryField in externalTrainedCategory.Fields)
                            {
                                if (externalCategoryField.Subfields != null)
                                {
                                    foreach (Subfield externalTrainedSubfield in externalCategoryField.Subfields)
                                    {
                                        // Does this subfield have the subfield specific labeling?
                                        if (subfieldsAssigned.Contains(externalTrainedSubfield.Name))
                                        {
                                            EntityRoleMatch roleMatch = GetRoleMatchFromSubfield(externalTrainedSubfield);
                                            EntityLocation firstLocation = externalTrainedSubfield.Locations.FirstOrDefault();
                                            if (firstLocation != null)
                                            {
                                                LabelWordsInTrainedLocation(
                                                    trainingStats,
                                                    trainedFieldValues,
                                                    externalTrainedSubfield.Text,
                                                    roleMatch,
                                                    firstLocation);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Propagate field or subfield training label entity information
                    foreach (Field externalCategoryField in externalTrainedCategory.Fields)
                    {
                        // This runs for every category whether or not it uses this schema: words
                        // of each field's first location, and of its subfields' first locations,
                        // get the field's SourceEntityType, so subfields inherit the field's type.
                        EntityLocation firstLocation = externalCategoryField.Locations.FirstOrDefault();
                        if (firstLocation != null)
                        {
                            foreach (TextItem trainedWord in firstLocation.TextItems)
                            {
                                Word word = trainedWord as Word;
                                if (word != null)
                                {
                                    word.TrainedEntityType = externalCategoryField.SourceEntityType;
                                }
                            }
                            if (externalCategoryField.Subfields != null)
                            {
                                foreach (Subfield externalTrainedSubfield in externalCategoryField.Subfields)
                                {
                                    EntityLocation subfieldLocation 
                                        = externalTrainedSubfield.Locations.FirstOrDefault();
                                    if (subfieldLocation != null)
                                    {
                                        foreach (TextItem trainedWord in subfieldLocation.TextItems)
                                        {
                                            Word word = trainedWord as Word;
                                            if (word != null)
                                            {
                                                word.TrainedEntityType = externalCategoryField.SourceEntityType;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Process entities
                foreach (EntityCategory entityCategory in trainingDocument.Categories)
                {
                    // Only entity types mapped to this schema are considered; the lookup result is
                    // used directly.
                    var entityType = _ownerDocumentType.GetEntityTypeByName(entityCategory.CategoryName);
                    if (entityType.HasRoleSchemaMapped(Name))
                    {
                        foreach (Entity entity in entityCategory.Entities)
                        {
                            {
                                EntityLocation firstLocation = entity.Locations.FirstOrDefault();
                                if (firstLocation != null)
                                {
                                    // If the entity already received a role by field based markup then just skip it
                                    bool alreadyLabeled = false;
                                    // Any word with a nonzero count counts as labeled, including
                                    // continuation words given the Int32.MinValue marker by
                                    // CreateTrainingInfo.
                                    foreach (TextItem trainedWord in firstLocation.TextItems)
                                    {
                                        Word word = trainedWord as Word;
                                        if (word != null && word.TrainedRoleWordCount != 0)
                                        {
                                            alreadyLabeled = true;
                                            break;
                                        }
                                    }
                                    if (!alreadyLabeled)
                                    {
                                        // Entities whose normalized text matches a labeled field
                                        // are skipped; "Invoice 42" and "INVOICE 42" both give the
                                        // key "invoice42".
                                        string fieldValueKey = NormalizeFieldValue(firstLocation.TextItems);
                                        if (!trainedFieldValues.Contains(fieldValueKey))
                                        {
                                            Word firstWord =
                                                firstLocation.TextItems.FirstOrDefault() as Word;
                                            if (firstWord != null)
                                            {
                                                // -1 marks a span trained as carrying no role,
                                                // distinct from -2 which the reset gives to
                                                // unlabeled words.
                                                const int noRoleID = -1;
                                                firstWord = CreateTrainingInfo(entity.Text, firstWord, noRoleID);
                                                // Index of the returned word, which may be the
                                                // phrase that owns the original first word.
                                                int trainedWordstartIndex = firstWord.OwnerSentence.Words.IndexOf(firstWord);

                                                // Clamps the span to the sentence end: a word at
                                                // index 8 of a 10-word sentence with a count of 4
                                                // gets min(12, 10) - 8 = 2.
                                                firstWord.TrainedRoleWordCount = Math.Min(
                                                    trainedWordstartIndex + firstWord.TrainedRoleWordCount,
                                                    firstWord.OwnerSentence.Words.Count)
                                                    - trainedWordstartIndex;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return trainingStats;
            }
            catch (Exception ex)
            {
                // Any failure is rewrapped with the schema name and file name, keeping the
                // original as the inner exception.
                throw new Exception(
                    string.Format(
                    "Error in role schema training: {0}, {1}, internal error: {2}",
                    _name,
                    trainingDocument.DisplayFilename,
                    ex.Message), ex);
            }
        }

        /// <summary>
        /// Labels the words of one location with a role and records the normalized value in
        /// trainedFieldValues so the entity pass skips it.
        /// </summary>
        private void LabelWordsInTrainedLocation(
            DocumentStatistics docStats,
            HashSet<string> trainedFieldValues,
            string fieldText,
            EntityRoleMatch roleMatch, 
            EntityLocation location)
        {
            Word firstWord = location.TextItems.FirstOrDefault() as Word;
            if (firstWord == null)
            {
                return;
            }
            // start at -2 to allow us querying trainedroleID == -1 --> no trained role (works only the
            // first time through)
            int roleID = -2;
            // With a match, the ID comes from the role name, giving -1 for an empty or unknown
            // name; the statistics count any non-empty name, even one not found among the roles.
            if (roleMatch != null)
            {
                roleID = GetRoleIDFromRoleMatch(roleMatch);

                if (!string.IsNullOrEmpty(roleMatch.RoleName))
                {
                    docStats.IncrementFieldCounter(roleMatch.RoleName);
                }
            }
            // The start word may be replaced by its owning phrase, so the index is taken from the
            // returned word.
            firstWord = CreateTrainingInfo(fieldText, firstWord, roleID); 
            int firstWordIndex = firstWord.OwnerSentence.Words.IndexOf(firstWord);
            // Same clamp as in the entity pass, keeping the span inside the sentence.
            firstWord.TrainedRoleWordCount =
                Math.Min(firstWordIndex + firstWord.TrainedRoleWordCount, firstWord.OwnerSentence.Words.Count) - firstWordIndex;

            // Memorize the field value for a later compare
            string fieldValueKey = NormalizeFieldValue(location.TextItems);

            // Memorize the value to avoid a future entity propagation
            trainedFieldValues.Add(fieldValueKey);
        }

        /// <summary>
        /// Clears every word so marks from an earlier run cannot leak into this one: no entity
        /// type, no forward matches, role ID -2 and count 0. Walks pages, paragraphs, sentences and
        /// words in order.
        /// </summary>
        private static void ResetAllWordsForTraining(Document trainingDocument)
        {
            foreach (Page doc_page in trainingDocument.Pages)
            {
                foreach (Paragraph doc_paragraph in doc_page.Paragraphs)
                {
                    foreach (Sentence doc_sentence in doc_paragraph.Sentences)
                    {
                        foreach (Word word in doc_sentence.Words)
                        {
                            word.TrainedEntityType = string.Empty;
                            word.ClearForwardSearchMatches();
                            word.TrainedRoleID = -2;
                            word.TrainedRoleWordCount = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the document statistics of the given trainingDocument
        /// </summary>
        public DocumentStatistics GetTrainingStatistics(Document trainingDocument)
        {
            // Counts role names from markup without touching words. A category qualifies if it or
            // any subfield category lists this schema; then every field's match and every
            // subfield's match is counted, whether or not that subfield's name was assigned.
            DocumentStatistics stat = new DocumentStatistics();
            foreach (FieldCategory externalTrainedCategory in trainingDocument.FieldCategories)
            {
                // Determine if current field category contains roles and if UseFieldLabelsForTraining is true
                bool fieldUsingSchema = false;
                if (externalTrainedCategory.RoleSchemaNames != null
                    && externalTrainedCategory.RoleSchemaNames.Contains(_name))
                {
                    fieldUsingSchema = true;
                }

                // Additionally, this classfication might hold some specific subfield assignments
                if (externalTrainedCategory.SubfieldCategories != null)
                {
                    foreach (SubfieldCategory subfieldCat in externalTrainedCategory.SubfieldCategories)
                    {
                        if (subfieldCat.RoleSchemaNames != null
                            && subfieldCat.RoleSchemaNames.Contains(_name))
                        {
                            // One matching subfield category is enough, so the scan stops there.
                            fieldUsingSchema = true;
                            break;
                        }
                    }
                }

                if (fieldUsingSchema)
                {
                    foreach (Field specifiedField in externalTrainedCategory.Fields)
                    {
                        EntityRoleMatch roleMatch = GetRoleMatchFromField(specifiedField);
                        if ((roleMatch != null) && (!String.IsNullOrEmpty(roleMatch.RoleName)))
                        {
                            stat.IncrementFieldCounter(roleMatch.RoleName);
                        }

                        if (specifiedField.Subfields != null)
                        {
                            foreach (Subfield externalTrainedSubfield in specifiedField.Subfields)
                            {
                                EntityRoleMatch subfieldRoleMatch = GetRoleMatchFromSubfield(externalTrainedSubfield);
                                if ((subfieldRoleMatch != null) && (!String.IsNullOrEmpty(subfieldRoleMatch.RoleName)))
                                {
                                    stat.IncrementFieldCounter(subfieldRoleMatch.RoleName);
                                }
                            }
                        }
                    }
                }
            }
            return stat;
        }

        /// <summary>
        /// Gets the document statistics of the given trainingDocument
        /// </summary>
        public DocumentStatistics GetTrainingSnippetStatistics(Document trainingSnippet)
        {
            // Counts roles from labels already stored on the snippet's words rather than from
            // markup.
            DocumentStatistics stat = new DocumentStatistics();
            stat.IsTrainingSnippet = true;

            foreach (Page snippetPage in trainingSnippet.Pages)
            {
                foreach (Paragraph snippetPar in snippetPage.Paragraphs)
                {
                    foreach (Sentence snippetSntnce in snippetPar.Sentences)
                    {
                        for (int idx = 0; idx < snippetSntnce.Words.Count; idx++)
                        {
                            var word = snippetSntnce.Words[idx];
                            // Only words with a role ID of 0 or more start a labeled span; -1 and
                            // -2 are passed over.
                            if (word.TrainedRoleID >= 0)
                            {
                                // No way to detect field Vs. subfield, so just count
                                var rule = GetEntityRoleByID(word.TrainedRoleID);
                                // Role names are resolved through GetEntityRoleByID, so derived
                                // schemas use the parent's roles; unknown IDs are not counted.
                                if (rule != null && !string.IsNullOrEmpty(rule.Name))
                                {
                                    stat.IncrementFieldCounter(rule.Name);
                                }
                                // Skips the rest of the span so it is counted once: a word at
                                // index 2 with a count of 3 moves idx to 4, and the loop increment
                                // continues at 5.
                                idx += (word.TrainedRoleWordCount - 1);
                            }
                        }
                    }
                }
            }
            return stat;
        }

        /// <summary>
        /// Gets a normalized key from a field value.
        /// 
        /// Converts to lower case and restricts the allowed TextTypes.
        /// </summary>
        private string NormalizeFieldValue(IList<TextItem> textItems)
        {
            // Builds the comparison key: only Digits and Letters items are kept, lowercased with
            // the current culture and concatenated with no separator; phrases are opened one level
            // and filtered the same way.
            StringBuilder sb = new StringBuilder();
            foreach (TextItem word in textItems)
            {
                if (word.TextType == TextType.Digits || word.TextType == TextType.Letters)
                {
                    sb.Append(word.Text.ToLower());
                }
                else if (word.TextType == TextType.Phrase)
                {
                    foreach (Word phraseWord in (word as Phrase).Words)
                    {
                        if (phraseWord.TextType == TextType.Digits || phraseWord.TextType == TextType.Letters)
                        {
                            sb.Append(phraseWord.Text.ToLower());
                        }
                    }
                }
            }
            return sb.ToString();
        }

        #region Helper functions for field categories to Role ID and vice versa mapping
        /// <summary>
        /// Maps a match to a role ID using this schema's own list, which the propagation helpers
        /// keep aligned on derived schemas.
        /// </summary>
        private int GetRoleIDFromRoleMatch(EntityRoleMatch roleMatch)
        {
            EntityRole entityRole = null;

            // An empty role name trains the span as having no role.
            if (string.IsNullOrEmpty(roleMatch.RoleName))
            {
                // Train as untrained word
                return -1;
            }

            // A name absent from the list also gives -1, so the span is still trained as having no
            // role.
            entityRole = _entityRoles.FirstOrDefault(r => r.Name.Equals(roleMatch.RoleName));
            if (entityRole == null)
            {
                // Train as untrained word
                return -1;
            }
            return entityRole.ID;
        }
        #endregion Helper functions for field categories to Role ID and vice versa mapping

        /// <summary>
        /// Decides how many words a field text spans. A word inside a phrase is replaced by its
        /// phrase, then following words in the same sentence are added until their combined length
        /// reaches the field text length or the sentence ends. With field text of 13 characters and
        /// words of lengths 4, 5 and 4, three words are matched.
        /// </summary>
        private Word CreateTrainingInfo(string fieldText, Word startWord, int roleID)
        {
            int charsMatched = fieldText.Length;
            int wordsMatched = 1;
            if (startWord.OwnerPhrase != null)
            {
                startWord = startWord.OwnerPhrase;
            }

            int wordLength = startWord.TotalTextLength;
            if (charsMatched > wordLength)
            {
                // Start with next word after startWord if match extends accross multiple words only, otherwise
                // we will delete the TrainedRoleSchemaName from the start word if the TrainedRoleID is 0
                Word currentWord = startWord;
                Sentence docSentence = startWord.OwnerSentence;
                int currentWordIndex = docSentence.Words.IndexOf(currentWord);
                while ((charsMatched > wordLength) && (currentWord != null))
                {
                    if (currentWordIndex < docSentence.Words.Count - 1)
                    {
                        currentWordIndex++;
                        currentWord = docSentence.Words[currentWordIndex];
                        wordsMatched++;
                        wordLength += currentWord.FullText.Length;
                        // For a real role, untouched continuation words get Int32.MinValue, which
                        // marks them as inside a span; a word that already has a count keeps it.
                        if ((roleID >= 0) && (currentWord.TrainedRoleWordCount == 0))
                        {
                            // set to negative value only first time used
                            currentWord.TrainedRoleWordCount = Int32.MinValue;
                        }
                    }
                    else
                    {
                        currentWord = null;
                    }
                }
            }
            // Count and role ID are stored on the start word, which is returned so the caller can
            // locate it in the sentence.
            startWord.TrainedRoleWordCount = wordsMatched;
            startWord.TrainedRoleID = roleID;
            return startWord;
        }

        /// <summary>
        /// Returns the first match whose RoleSchema equals this schema's name, or null when the
        /// field has none.
        /// </summary>
        private EntityRoleMatch GetRoleMatchFromField(Field field)
        {
            foreach (EntityRoleMatch entityMatch in field.RoleMatches)
            {
                if (entityMatch.RoleSchema == _name)
                {
                    return entityMatch;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as for fields, applied to a subfield.
        /// </summary>
        private EntityRoleMatch GetRoleMatchFromSubfield(Subfield subfield)
        {
            foreach (EntityRoleMatch entityMatch in subfield.RoleMatches)
            {
                if (entityMatch.RoleSchema == _name)
                {
                    return entityMatch;
                }
            }
            return null;
        }

        /// <summary>
        /// Only an EntityType item equal to the raw stored default entity type counts as
        /// referenced; roles are not checked here.
        /// </summary>
        internal bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
        {
            if ((itemType == ProjectItemType.EntityType) && (_defaultEntityType == itemName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removing the referenced entity type clears the stored default rather than leaving a
        /// dangling name.
        /// </summary>
        internal void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
        {
            if ((itemType == ProjectItemType.EntityType) && (_defaultEntityType == itemName))
            {
                _defaultEntityType = null;
            }
        }

        /// <summary>
        /// Follows an entity type rename only when the old name equals the stored default.
        /// </summary>
        internal void RenameReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
        {
            if ((itemType == ProjectItemType.EntityType) && (_defaultEntityType == renameInformation.OldItemName))
            {
                _defaultEntityType = renameInformation.NewItemName;
            }
        }

        /// <summary>
        /// Predicate given to PageLimitHelper: a word is trained when labeling gave it a role ID of
        /// 0 or more.
        /// </summary>
        private static bool isFirstWordTrained(Word word)
        {
            return word.TrainedRoleID >= 0;
        }

        #region Version information
        /// <summary>
        /// Gets the version information for the used role detection method.
        /// </summary>
        /// <returns>A <see cref="MethodVersionInfo"/>, or null if no method has been loaded at all.</returns>
        internal MethodVersionInfo GetVersionInfo()
        {
            // Returns null when no detection method exists; otherwise the method name and storage
            // version are taken from the method, with a fixed type label and display text.
            if (_entityRoleDetection == null)
            {
                return null;
            }

            return new MethodVersionInfo
            {
                Name = _entityRoleDetection.MethodName,
                MethodType = "RoleSchema",
                DisplayVersion = "1.3 Beta 1",
                VersionNumber = _entityRoleDetection.StorageVersion
            };
        }
        #endregion
    }
}
