using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Represents a group of text items that all have been identified as having the same role.
	/// Exposes the entities as an observable collection so that the UI can register and get notified when the collection changes.
	/// </summary>
	public class RoleGroup
	{
		private string _roleName;
		private ObservableCollection<Entity> _entities;
		private ReadOnlyObservableCollection<Entity> _readOnlyEntities;

		///<summary>
		/// Initializes a new instance of the <see cref="RoleGroup"/> class.
		///</summary>
		public RoleGroup(string roleName) {
			_entities = new ObservableCollection<Entity>();
			// The read-only wrapper is a live view of _entities, so observers see every later
			// AddEntity but cannot modify the group themselves.
			_readOnlyEntities = new ReadOnlyObservableCollection<Entity>(_entities);
			_roleName = roleName;
		}

		/// <summary>
		/// The role name on which the groups are constructed.
		/// </summary>
		public string RoleName {
			get {
				return _roleName;
			}
		}

		/// <summary>
		/// Gets the collection of entities that all have the same role.
		/// </summary>
		public ReadOnlyObservableCollection<Entity> Entities {
			get {
				return _readOnlyEntities;
			}
		}

		/// <summary>
		/// Adds the specified entity to the role group.
		/// </summary>
		/// <param name="entity">The entity to add.</param>
		public void AddEntity(Entity entity) {
			// Adding an entity already in the group is a no-op. Contains uses Entity equality and
			// scans the whole group.
			if (!_entities.Contains(entity)) {
				_entities.Add(entity);
			}
		}

	}
}
