/*
 * Base for the entities: identity by Id, change notification, and per-property validation errors
 * drawn from DataAnnotations. Every RaisePropertyChanged first fires PropertyChanged and then
 * validates the whole object. Validate keeps the error messages in a concurrent dictionary keyed
 * by member name and raises ErrorsChanged for keys it clears or sets. RowVersion is marked
 * ConcurrencyCheck.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace VALRELIO.Entities
{
    [Serializable]
    public abstract class BaseEntity : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// Equality depends only on Id, not on the runtime type, so two different entity types with
        /// the same Id are equal; an unsaved entity (Id 0) equals only itself. Id must not change
        /// while an instance is in a hashed collection.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is BaseEntity entity))
            {
                return false;
            }
            else
            {
                return entity.Id == Id && (Id != 0 || ReferenceEquals(obj, this));
            }
        }

        public override int GetHashCode()
        {
            return this.Id;
        }

        public int Id { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            // Validation runs after every property change, even when no one listens to
            // PropertyChanged.
            Validate(propertyName);
        }

        public bool HasErrors => errors.Any(kv => kv.Value != null && kv.Value.Count > 0);

        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            // Returns null when the property has no stored errors, and for a null name (no
            // entity-level errors are stored).
            errors.TryGetValue(propertyName ?? string.Empty, out var errorsForName);
            return errorsForName;
        }

        protected void OnErrorsChanged(string propertyName)
        {
            var handler = ErrorsChanged;
            if (handler != null)
                handler(this, new DataErrorsChangedEventArgs(propertyName));
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void Validate(string propertyName = null)
        {
            var context = new ValidationContext(this, null, null);
            var results = new List<ValidationResult>();
            // Passing true for validateAllProperties makes attributes such as MaxLength count, not
            // just Required.
            Validator.TryValidateObject(this, context, results, true);

            foreach (var kv in errors.ToList())
            {
                // Clears stored keys that no current result names. With a propertyName, the other
                // keys are removed silently and only that key raises ErrorsChanged.
                if (results.All(r => r.MemberNames.All(m => m != kv.Key)))
                {
                    errors.TryRemove(kv.Key, out _);
                    if (propertyName == null)
                    {
                        OnErrorsChanged(kv.Key);
                    }
                    else if (kv.Key == propertyName)
                    {
                        OnErrorsChanged(kv.Key);
                    }
                }
            }
            // Flattens the results into member/result pairs and groups them by member, so a result
            // naming two members counts for both. Each group replaces that member's stored list.
            foreach (var group in results.SelectMany(result => result.MemberNames, (result, memberName) => new { result, memberName }).GroupBy(a => a.memberName, a => a.result))
            {
                var messages = group.Select(r => r.ErrorMessage).ToList();
                if (errors.ContainsKey(group.Key))
                {
                    errors.TryRemove(group.Key, out _);
                }
                errors.TryAdd(group.Key, messages);

                if (propertyName == null)
                {
                    OnErrorsChanged(group.Key);
                }
                else if (group.Key == propertyName)
                {
                    OnErrorsChanged(group.Key);
                }
            }
        }
        
        [ConcurrencyCheck]
        public int RowVersion { get; set; } = 1;
        
        private ConcurrentDictionary<string, List<string>> errors = new ConcurrentDictionary<string, List<string>>();
    }
}
