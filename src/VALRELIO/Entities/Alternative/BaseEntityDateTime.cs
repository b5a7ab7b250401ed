using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System;

namespace VALRELIO.Entities.Alternative
{
    /// <summary>
    /// base entity for database objects
    /// </summary>
    [Serializable]
    public abstract class BaseEntityDateTime : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        public int Id { get; set; }

        // Automatic timestamp management for audit trail
        [ConcurrencyCheck]
        public DateTime LastModified { get; set; } = DateTime.UtcNow;

        // Control RaisePropertyChanged calls, validations and DataErrorInfo enhancements
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// raises a PropertyChanged
        /// </summary>
        /// <param name="propertyName"></param>
        public void RaisePropertyChanged(string propertyName) {
            // Update LastModified for all property changes except LastModified itself
            if (propertyName != nameof(LastModified)) {
                LastModified = DateTime.UtcNow;
            }

            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            Validate(propertyName);
        }

        #endregion

        #region INotifyDataErrorInfo

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// stores errors of data validations
        /// </summary>
        private ConcurrentDictionary<string, List<string>> errors = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// evaluates if there are pending erros in the validation errors dictionary
        /// </summary>
        public bool HasErrors {
            get {
                // eval count of validation keys with count > 0
                return errors.Any(kv => kv.Value != null && kv.Value.Count > 0);
            }
        }

        /// <summary>
        /// gets all errors for a propertyname
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public IEnumerable GetErrors(string propertyName) {
            List<string> propertyErrors;
            errors.TryGetValue(propertyName ?? string.Empty, out propertyErrors);
            return propertyErrors;
        }

        /// <summary>
        /// raise ErrorsChanged event
        /// </summary>
        /// <param name="propertyName"></param>
        protected void OnErrorsChanged(string propertyName) {
            if (ErrorsChanged != null) {
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// performes validations on the entity
        /// </summary>
        /// <param name="propertyName">validates just the 
        /// given property</param>
        public void Validate(string propertyName = null) {
            // create a context for the validation attributes
            var validationContext = new ValidationContext(this, serviceProvider: null, items: null);

            // create a list for storing results
            var validationResults =
            new List<ValidationResult>();

            // try to validate properties and add
            // result to list
            Validator.TryValidateObject(
                this,
                validationContext,
                validationResults,
                validateAllProperties: true);

            // remove errors that are corrected and have not been updated yet
            foreach (var kv in errors.ToList()) {
                // test if there is an errror for this key in the current validation result
                if (validationResults.All(r => r.MemberNames.All(m => m != kv.Key))) {
                    // remove from the error dict as no error has been found
                    errors.TryRemove(kv.Key, out _);

                    // Fire error changed event if this should be property specific or for all
                    if (propertyName == null) {
                        OnErrorsChanged(kv.Key);
                    } else if (kv.Key == propertyName) {
                        OnErrorsChanged(kv.Key);
                    }
                }
            }

            // create the error set with all invalid properties
            var errorSet =
                from result in validationResults
                from memberName in result.MemberNames
                group result by memberName into g
                select g;

            // iterate all property with errors
            foreach (var item in errorSet) {
                // get the messages of the current propterty
                var propertyMessages = (from i in item select i.ErrorMessage).ToList();

                // check if the on error entry is already there or has changed 
                // and needs update
                if (this.errors.ContainsKey(item.Key)) {
                    this.errors.TryRemove(item.Key, out _);
                }

                // add new messages to errors dictionary
                this.errors.TryAdd(item.Key, propertyMessages);

                // Fire error changed event if this should be property specific or for all
                if (propertyName == null) {
                    OnErrorsChanged(item.Key);
                } else if (item.Key == propertyName) {
                    OnErrorsChanged(item.Key);
                }
            }
        }

        #endregion

        /// <summary>
        /// Simplified equals operator comparing the Id
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is BaseEntityDateTime entity))
                return false;

            return entity.Id == this.Id && (this.Id != 0 || ReferenceEquals(entity, this));
        }

        /// <summary>
        /// used to get the hashcode for lists containing these items
        /// </summary>
        public override int GetHashCode() {
            return this.Id;
        }
    }
}
