/*
 * Tracks one entity's persisted values as two name-to-value maps, a baseline (previous) and a
 * snapshot (current). InitState promotes the snapshot to baseline and clears the new flag; dirty
 * checks fill the snapshot either from values handed in or by reading the entity's members by
 * reflection, then compare each baseline entry. A keeper counts as new, and reports no dirty
 * properties, until InitState first runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NHibernate;
using NHibernate.Collection;

namespace StatefullEntityProxies
{
    public class StateKeeper
    {
        #region Private variables
        /// <summary>
        /// The wrapped object whose members ReadStateFromEntity reads; set once in the constructor.
        /// </summary>
        private object entity;
        #endregion

        #region Constructors
        public StateKeeper(object entity)
        {
            IsNew = true;
            this.entity = entity;
        }
        #endregion

        #region Properties

        private IDictionary<string, object> previousState;
        private IDictionary<string, object> currentState;

        private void SetState(string[] properties, object[] values, IDictionary<string, object> state)
        {
            // Arrays are paired by index; a repeated name keeps its last value.
            for (int i = 0; i < properties.Length; i++)
                state[properties[i]] = values[i];
        }

        public bool IsNew { get; protected set; }

        public void InitState()
        {
            // After this the snapshot is null, so the next dirty check has to obtain a fresh one.
            previousState = currentState;
            currentState = null;
            this.IsNew = false;
        }

        public void InitState(string[] properties, object[] values)
        {
            SetCurrentState(properties, values);
            InitState();
        }

        public void SetCurrentState(string[] properties, object[] values)
        {
            currentState = new Dictionary<string, object>();
            SetState(properties, values, currentState);
        }

        public void SetPreviousState(string[] properties, object[] values)
        {
            previousState = new Dictionary<string, object>();
            SetState(properties, values, previousState);
        }

        public IEnumerable<string> FindDirty()
        {
            if (!this.IsNew)
            {
                if (currentState == null)
                {
                    // Without a snapshot, the values are read from the entity itself for every
                    // baseline key.
                    ReadStateFromEntity();
                }
                var dirtyProperties = new List<string>();

                // Only baseline keys are compared; names present only in the snapshot are ignored.
                foreach (var entry in previousState)
                {
                    var previousValue = previousState[entry.Key];
                    var newValue = currentState[entry.Key];

                    if (IsChanged(previousValue, newValue))
                    {
                        dirtyProperties.Add(entry.Key);
                    }

                }

                return dirtyProperties;
            }
            else
            {
                return new string[0];
            }
        }

        private bool IsChanged(object previousValue, object newValue)
        {
            // Two uninitialized lazy values count as unchanged without being loaded.
            if(!NHibernateUtil.IsInitialized(previousValue) && 
                !NHibernateUtil.IsInitialized(newValue))
                return false;

            // A persistent collection reports its own dirty flag instead of being compared with
            // the new value.
            if(previousValue is AbstractPersistentCollection)
                return (previousValue as AbstractPersistentCollection).IsDirty;

            if(previousValue == null && newValue == null) 
                return false;
            
            // Otherwise plain Equals decides, and exactly one null counts as a change: previous
            // null and new "Bob" gives true.
            if(previousValue != null && newValue != null)
                return !previousValue.Equals(newValue);
            
            return true;
        }

        public int[] FindDirtyIndexes(string[] propertyNames)
        {
            var dirtyProperties = FindDirty();
            if (dirtyProperties == null) return null;

            var dirtyIndexes = new List<int>();

            // Order follows NHibernate's property array: names [Name, Age, Tags] with only Age
            // dirty give [1].
            for (int i = 0; i < propertyNames.Length; i++)
            {
                if (dirtyProperties.Contains(propertyNames[i]))
                {
                    dirtyIndexes.Add(i);
                }
            }

            return dirtyIndexes.ToArray();
        }

        public bool IsModified
        {
            get
            {
                // Once there is a baseline, overwrites any state handed in by NHibernate with values
                // read straight from the entity.
                ReadStateFromEntity();
                if (FindDirty().Any())
                    return true;
                return false;
            }
        }

        private void ReadStateFromEntity()
        {
            // With no baseline there is nothing to read; a new keeper reports not modified.
            if (previousState == null) return;
            currentState = new Dictionary<string, object>();
            foreach (var key in previousState.Keys)
            {
                // Each key is looked up as an instance member, public or not, on the wrapped
                // entity's runtime type; the first match is read as a property when it is one and
                // otherwise as a field.
                var member = entity.GetType().GetMember(key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First();
                if (member is PropertyInfo)
                {
                    currentState[key] = (member as PropertyInfo).GetValue(entity, null);
                }
                else
                {
                    currentState[key] = (member as FieldInfo).GetValue(entity);
                }

            }

        }
        #endregion
    }
}
