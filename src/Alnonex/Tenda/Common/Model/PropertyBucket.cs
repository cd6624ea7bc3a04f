/*
 * Stores the named values of a derived element in a dictionary keyed by property name, with typed
 * get and set helpers that derived properties call either with their own member name or with a
 * lambda that names the property. Every read first calls the derived class's PerformDelayedLoad
 * and then looks up the item; an item flagged as delayed runs its LoadAction once, on the first
 * read that finds its value null. Writes go through InternalSetValue, which skips unchanged
 * values, records the runtime type, and attaches a converter registered through
 * SetAttributeForProperty when the item is first created. It then raises OnModification inside the
 * lock and AfterValueChanged after the lock is released, so a converter must be registered before
 * the first write of its property to take effect.
 */
namespace Alnonex.Tenda.Common.Model {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Contains properties for an element in a <see cref="DataMap"/>
    /// </summary>
    public abstract class PropertyBucket {
        /// <summary>
        /// One item per property name, created by the first write of that name and never removed
        /// here; it is also the lock object for writes.
        /// </summary>
        private readonly Dictionary<string, PropertyItem> _properties;
        /// <summary>
        /// Converter attributes registered per property name; they are read only at the moment an
        /// item is created.
        /// </summary>
        private readonly Dictionary<string, StorageConverterAttribute> _attributes;

        /// <summary>
        /// Hands out the live dictionary itself, so callers in the assembly see and affect the same
        /// items.
        /// </summary>
        internal Dictionary<string, PropertyItem> Properties {
            get { return _properties; }
        }

        /// <summary>
        /// One stored value together with its runtime type, an optional converter and its
        /// delay-load state.
        /// </summary>
        internal class PropertyItem {
            public string Name { get; set; }
            private object _value;
            public object Value {
                get {
                    // The flag is set before LoadAction runs, so a load that reads Value again
                    // does not recurse. If the load leaves the value null, later reads return null
                    // without trying again.
                    if (_value == null && IsDelayed && LoadAction != null && !_delayLoadAlreadyPerformed) {
                        _delayLoadAlreadyPerformed = true;
                        LoadAction.Invoke();
                    }
                    return _value;
                }
                set { _value = value; }
            }

            public Type Type { get; set; }
            public bool IsDelayed { get; set; }
            public Action LoadAction { get; set; }
            public IStorageValueConverter Converter { get; set; }
            /// <summary>
            /// This allows the user to keep a reference to "something" - must be a transient object or the rewritable XML will maka a mess (is used e.g. in step images)
            /// </summary>
            public string Tag { get; set; }
            // field to avoid calling LoadAction more than once
            private bool _delayLoadAlreadyPerformed;
            /// <summary>
            /// True once LoadAction has been started; GetIsLoaded uses it to tell whether a delayed
            /// item has already been read.
            /// </summary>
            public bool DelayLoadPerformed {
                get { return _delayLoadAlreadyPerformed; }
            }
        }

        /// <summary>
        /// Called before every read lookup, so a derived class can fill items on demand before they
        /// are looked up.
        /// </summary>
        protected abstract void PerformDelayedLoad();

        /// <summary>
        /// This is not per se an event, but it can be overridden in derived classes to signal that a new value has been set, but not necessarily commited.
        /// I.e. there can be uncommitted values present and the user is not obligated ti call CommitChanges.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        protected virtual void OnModification(string propertyName) {            
        }

        /// <summary>
        /// Resolves the name from a lambda such as () =&gt; Title and reads that item. A missing
        /// item gives default(T), and a stored value of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
            Justification =
                "In this case the user does not instantiate the parameter to pass to this method, but uses a lambda expression which does not decrease code readability.")]
        [Obsolete("This method should not be used for performance critical operations - it provides type safety at a cost of using reflection")]
        protected T GetValue<T>(Expression<Func<T>> nameExpression) {
            if (nameExpression == null) {
                throw new ArgumentNullException("nameExpression");
            }
            var propertyName = GetPropertyName(nameExpression);
            PropertyItem value;
            return GetValue(propertyName, out value) ? (T)value.Value : default(T);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a getter written as
        /// GetValue&lt;string&gt;() reads the item named after that property.
        /// </summary>
        protected T GetValue<T>([CallerMemberName] string propertyName = null) {
            PropertyItem value;
            return GetValue(propertyName, out value) ? (T)value.Value : default(T);
        }

        /// <summary>
        /// Both read overloads end here, so neither can skip PerformDelayedLoad.
        /// </summary>
        private bool GetValue(string propertyName, out PropertyItem p) {
            PerformDelayedLoad();
            return _properties.TryGetValue(propertyName, out p);
        }

        /// <summary>
        /// Resolves the name like the lambda GetValue, but checks the item without calling
        /// PerformDelayedLoad or LoadAction.
        /// </summary>
        [Obsolete("Slow because of reflection - use string version")]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
            Justification = "A lambda expression is used so it does not add complexity int he call")]
        protected bool GetIsLoaded<T>(Expression<Func<T>> nameExpression) {
            var name = GetPropertyName(nameExpression);
            PropertyItem propertyItem;
            return _properties.TryGetValue(name, out propertyItem) && (!propertyItem.IsDelayed ||
                    propertyItem.IsDelayed && propertyItem.DelayLoadPerformed);
        }

        /// <summary>
        /// A missing item counts as not loaded; an existing item counts as loaded when it is not
        /// delayed or when its load has already started.
        /// </summary>
        protected bool GetIsLoaded(string propertyName) {
            PropertyItem propertyItem;
            return _properties.TryGetValue(propertyName, out propertyItem) 
                && (!propertyItem.IsDelayed ||
                   propertyItem.IsDelayed && propertyItem.DelayLoadPerformed);
        }


        /// <summary>
        /// Called only after a real change, and outside the lock.
        /// </summary>
        protected virtual void AfterValueChanged(string propertyName) { }

        [Obsolete("This method should not be used for performance critical operations - it provides type safety at a cost of using reflection")]
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
            Justification =
                "In this case the user does not instantiate the parameter to pass to this method, but uses a lambda expression which does not decrease code readability.")]
        protected bool SetValue<T>(Expression<Func<T>> nameExpression, T value) {
            if (nameExpression == null) {
                throw new ArgumentNullException("nameExpression");
            }
            var propertyName = GetPropertyName(nameExpression);
            return InternalSetValue(value, propertyName);

        }

        /// <summary>
        /// Sets the value of the calling property (its member name); the last parameter only keeps
        /// the calls SetValue("name", value) bound to the overload above.
        /// </summary>
        protected bool SetValue<T>(T value, [CallerMemberName] string propertyName = null, bool byCallerName = true) {
            return SetValue<T>(propertyName, value);
        }

        /// <summary>
        /// A null name throws here, whereas the read overloads pass the name straight to the
        /// dictionary lookup.
        /// </summary>
        protected bool SetValue<T>(string propertyName, T value) {
            if (propertyName == null) {
                throw new ArgumentNullException("propertyName");
            }
            return InternalSetValue(value, propertyName);
        }

        /// <summary>
        /// Returns false and raises no callbacks when the new value equals the stored one; storing
        /// 5 over 5 returns false, while storing 6 over 5 updates the item and returns true.
        /// </summary>
        private bool InternalSetValue<T>(T value, string key) {
            PropertyItem p;
            lock (_properties)
            {
                if (_properties.TryGetValue(key, out p)) {
                    // maybe it is not the internal changes, but the full types
                    if (p.Value == null && value == null || p.Value != null && p.Value.Equals(value)) {
                        return false;
                    }
                    p.Value = value;
                    // The type follows the latest non-null value; setting null keeps the previous
                    // type.
                    if (value != null
                        && p.Type != value.GetType()
                    ) {
                        p.Type = value.GetType();
                    }
                }
                else {
                    // A new item holding null takes typeof(T) as its type.
                    p = new PropertyItem {
                        Name = key,
                        Value = value,
                        Type = value != null ? value.GetType() : typeof (T)
                    };
                    _properties.Add(key, p);
                    StorageConverterAttribute converterAttribute = null;
                    // This is the only place a converter is attached, so a registration made after
                    // creation is not picked up.
                    converterAttribute = TryFindConverterAttribute(this, p.Name);
                    if (converterAttribute != null)
                    {
                        p.Converter = converterAttribute.Converter;
                    }
                                        
                }
                // OnModification runs while the lock is held, so it must not wait on another
                // thread that writes to this bucket.
                OnModification(p.Name);
            }
            if (p != null)
            {
                AfterValueChanged(p.Name);
            }
            return true;
        }

        /// <summary>
        /// Uses Dictionary.Add, so registering the same property name twice throws
        /// ArgumentException.
        /// </summary>
        protected void SetAttributeForProperty(string propertyName, StorageConverterAttribute attribute)
        {
            _attributes.Add(propertyName, attribute);
        }
        /// <summary>
        /// Returns null when no converter is registered for the name.
        /// </summary>
        public static StorageConverterAttribute TryFindConverterAttribute(PropertyBucket obj, string prop)
        {
            if (obj == null) {
                throw new ArgumentNullException("obj", "obj cannot be null");
            }

            StorageConverterAttribute converterAttribute = null;

            obj._attributes.TryGetValue(prop, out converterAttribute);

            return converterAttribute;
        }

        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters",
            Justification = "We need the T here to make it easier to call")]
        public static string GetPropertyName<T>(Expression<T> nameExpression) {
            if (nameExpression == null) {
                throw new ArgumentNullException("nameExpression", "nameExpression cannot be null");
            }
            var unaryExpression = nameExpression.Body as UnaryExpression;
            var body = unaryExpression != null
                           ? (MemberExpression) unaryExpression.Operand
                           : (MemberExpression) nameExpression.Body;

            return body.Member.Name;
        }

        protected PropertyBucket() {
            _properties = new Dictionary<string, PropertyItem>();
            _attributes = new Dictionary<string, StorageConverterAttribute>();
            
        }
    }
}
