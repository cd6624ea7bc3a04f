#region Using Directive
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Alnonex.Tenda.Common.Model;
#endregion

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a result that has not yet been processed by a tagger. Mainly used by the OCR engine to generate initial variables.
    /// </summary>
    public class IntermediateResult : ModelObject
    {
        
        /// <summary>
        /// Cached read-only view, valid only while _readOnlyAlternativesBuiltOn is the same list
        /// instance as InternalAlternatives.
        /// </summary>
        ReadOnlyCollection<IField> _readOnlyAlternatives;
        List<IField> _readOnlyAlternativesBuiltOn;

        /// <summary>
        /// Gets or sets the FieldType.
        /// </summary>
        public FieldType Type
        {
            get { return GetValue<FieldType>("Type"); }
            set { SetValue<FieldType>("Type", value); }
        }

        /// <summary>
        /// Gets or sets the name ,e.g. name used in a template.
        /// </summary>
        public string Name
        {
            get { return GetValue<string>("Name"); }
            set { SetValue<string>("Name", value); }
        }

        /// <summary>
        /// Gets or sets an internal ForField List.
        /// </summary>
        internal List<IField> InternalAlternatives
        {
            get{return GetValue<List<IField>>("InternalAlternatives");}
            set
            {
                // Detach must run before the store is updated, because it reads the old list.
                // After that, Attach starts tracking the items of the new list.
                this.DetachAlternativeListeners();
                SetValue<List<IField>>("InternalAlternatives", value);
                this.AttachAlternativeListeners();

            }
        }


        /// <summary>
        /// Gets a readonly list of ForField.
        /// </summary>
        public ReadOnlyCollection<IField> Alternatives
        {
            get
            {
                if (InternalAlternatives == null)
                {
                    return null;
                }

                // The cache is rebuilt only when the list instance is replaced. AsReadOnly wraps
                // the live list, so Add, Insert and Remove show through without a rebuild.
                if (!(object.ReferenceEquals(_readOnlyAlternativesBuiltOn, InternalAlternatives)))
                {
                    RebuildReadOnlyAlternatives(InternalAlternatives);
                }

                return _readOnlyAlternatives;
            }
        }
        private void RebuildReadOnlyAlternatives(List<IField> value)
        {
            if (value == null)
            {
                _readOnlyAlternatives = null;
                return;
            }
            _readOnlyAlternatives = value.AsReadOnly();
            _readOnlyAlternativesBuiltOn = value;
        }


        /// <summary>
        /// Adds a new ForField as a Alternative.
        /// </summary>
        /// <param name="alternative">The alternative to be added.</param>
        public void AddAlternative(IField alternative)
        {
            //- Check if the given alternative is not null
            if (alternative == null)
                throw new ArgumentNullException("alternative", "Alternative cannot be null");

            //- Check if the field type and result type are the same.
            if (alternative.Type != this.Type)
                throw new InvalidOperationException("Alternative type does not match intermediate result type");

            // Tracking starts before the item joins the list.
            this.TrackModifications(alternative as IModificationSubject);
            this.InternalAlternatives.Add(alternative);
            
            this.NotifyModification(this, "Alternatives");

        }

        /// <summary>
        /// Inserts a new ForField as a given alternative at a specific index.
        /// </summary>
        /// <param name="index">The alternative index of insertion</param>
        /// <param name="alternative">The alternative to be added.</param>
        public void InsertAlternative(int index, IField alternative)
        {
            //- Check if the given alternative is not null
            if (alternative == null)
                throw new ArgumentNullException("alternative", "Alternative must not be null");

            //- Check if the field type and result type are the same.
            if (alternative.Type != this.Type)
                throw new InvalidOperationException("Alternative type does not match intermediate resutl type");

            //- Index is out of range.
            if (index < 0 || index > this.InternalAlternatives.Count)
                throw new InvalidOperationException("Alternative index out of bounds");

            this.TrackModifications(alternative as IModificationSubject);
            this.InternalAlternatives.Insert(index, alternative);
            this.NotifyModification(this, "Alternatives");
        }


        /// <summary>
        /// Removes a given alternative from the Alternatives collection.
        /// </summary>
        /// <param name="alternative">The ForField to remove from the Alternatives collection.</param>
        public void RemoveAlternative(IField alternative)
        {
            //- Chekc if the given alternative is null
            if (alternative == null)
                throw new ArgumentNullException("alternative", "Alternative must not be null");

            // This runs even if the item is not in the list. List.Remove then changes nothing, but
            // the modification is still reported.
            this.StopTrackingModifications(alternative as IModificationSubject);
            this.InternalAlternatives.Remove(alternative);
            this.NotifyModification(this, "Alternatives");
        }


        /// <summary>
        /// Removes the item at the given index in the Alternatives collection.
        /// </summary>
        /// <param name="index">The index of the ForField to remove from the Alternatives collection.</param>
        public void RemoveAlternativeAt(int index)
        {
            // Valid indices are 0 to Count - 1, so on an empty list every index throws.
            if (index < 0 || index > this.InternalAlternatives.Count - 1)
                throw new InvalidOperationException("Alternative index out of bounds");

            var alternative = this.InternalAlternatives[index];
            this.StopTrackingModifications(alternative as IModificationSubject);
            this.InternalAlternatives.RemoveAt(index);
            this.NotifyModification(this, "Alternatives");
            
        }


        /// <summary>
        /// Removes all Alternatives. 
        /// </summary>
        public void ClearAlternatives()
        {
            // Tracking of every current item stops first, because once the list is cleared they
            // can no longer be enumerated.
            this.DetachAlternativeListeners();
            this.InternalAlternatives.Clear();
        }

        #region Attach- Detach Listeners

        private void AttachAlternativeListeners()
        {
            //- If InternalAlternatives is not null start tracking the alternatives collection.
            if (this.InternalAlternatives != null)
            {
                // Cast throws InvalidCastException when it is enumerated if any item is not an
                // IModificationSubject. The single-item methods use "as" instead.
                this.TrackModifications(this.InternalAlternatives.Cast<IModificationSubject>());
            }
        }

        private void DetachAlternativeListeners()
        {
            //- If InternalAlternatives is not null stop tracking the old alternatives collection.
            if (this.InternalAlternatives != null)
            {
                this.StopTrackingModifications(this.InternalAlternatives.Cast<IModificationSubject>());
            }
        }
        #endregion
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public IntermediateResult()
        {
            // Assigning through the property rather than the store runs Attach/Detach. On the new
            // empty list these do nothing yet.
            this.InternalAlternatives = new List<IField>();
        }

        /// <summary>
        /// Performs post deserialization setup.
        /// </summary>
        protected override void AfterDeserialization()
        {
            // Tracks the alternatives present once deserialization has finished.
            this.AttachAlternativeListeners();
        }
    }
}
