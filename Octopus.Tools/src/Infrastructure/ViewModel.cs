using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using FluentValidation;
using FluentValidation.Internal;
using FluentValidation.Results;
using Octopus.Shared.Properties;

namespace Octopus.Tools.Infrastructure
{
    /// <summary>
    /// A bindable model that checks itself with its Validator, by the rule sets pushed so far, and
    /// shows each property's errors through IDataErrorInfo.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        readonly List<string> ruleSets = new List<string>();
        ValidationResult result;

        protected IValidator Validator { get; set; }

        public bool IsValid
        {
            get { return result == null || result.IsValid; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void PushRuleSet(string ruleSet)
        {
            if (!ruleSets.Contains(ruleSet)) ruleSets.Add(ruleSet);
        }

        public void Validate()
        {
            result = Validator == null ? null : Validator.Validate(new ValidationContext<object>(this, new PropertyChain(), new RulesetValidatorSelector(ruleSets)));
            OnPropertyChanged(null);
        }

        public string this[string propertyName]
        {
            get { return Errors(e => e.PropertyName == propertyName); }
        }

        public string Error
        {
            get { return Errors(e => true); }
        }

        string Errors(System.Func<ValidationFailure, bool> filter)
        {
            if (result == null) return null;
            var messages = result.Errors.Where(filter).Select(e => e.ErrorMessage).ToList();
            return messages.Count == 0 ? null : string.Join("\r\n", messages);
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
