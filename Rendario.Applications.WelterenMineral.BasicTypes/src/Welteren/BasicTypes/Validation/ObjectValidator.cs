/*
 * Runs DataAnnotations validation on an object and keeps the resulting messages grouped by
 * property name for later queries. Validate rebuilds the stored messages under a lock. It drops
 * properties that no longer have messages, replaces those that do, and passes each affected
 * property name to the supplied callback. HasErrors and the Get methods read the concurrent
 * dictionary without that lock. The static ServiceProvider is shared by every instance and handed
 * to each ValidationContext.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Validation
{
    public class ObjectValidator
    {
        public static IServiceProvider ServiceProvider { get; set; }

        private readonly ConcurrentDictionary<string, List<ValidationMessage>> validationMessages
            = new ConcurrentDictionary<string, List<ValidationMessage>>();

        private readonly object lockValidation = new object();
        private readonly Action<string> raiseErrorsChanged;

        public ObjectValidator(Action<string> raiseErrorsChanged)
        {
            this.raiseErrorsChanged = raiseErrorsChanged;
        }

        /// <summary>
        /// True when any property holds at least one Error-type message; messages of other types
        /// alone leave it false.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return validationMessages.Any(errorKey => errorKey.Value != null
                                                          && errorKey.Value.Any(m => m.Type == MessageType.Error));
            }
        }

        public IEnumerable<ValidationMessage> GetErrors(string propertyName)
        {
            var items = GetErrorsAndWarnings(propertyName);
            return items.Where(vm => vm.Type == MessageType.Error);
        }

        public IEnumerable GetErrorsString(string propertyName)
        {
            var items = GetErrors(propertyName);
            var limited = items.Where(vm => vm.Type == MessageType.Error);
            return limited.Select(vm => vm.Message);
        }

        /// <summary>
        /// Concatenates all per-property lists lazily. The empty check is needed because Aggregate
        /// without a seed throws on an empty sequence.
        /// </summary>
        public IEnumerable<ValidationMessage> GetErrorsAndWarnings()
        {
            if (validationMessages.Values.Count == 0)
            {
                return Enumerable.Empty<ValidationMessage>();
            }

            IEnumerable<ValidationMessage> errorsAndWarnings = validationMessages.Values.Cast<IEnumerable<ValidationMessage>>().Aggregate(
                (l1, l2) => l1.Concat(l2));
            return errorsAndWarnings;
        }

        /// <summary>
        ///     Gets all validation results for a certain property
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public IEnumerable<ValidationMessage> GetErrorsAndWarnings(string propertyName)
        {
            // A null property name returns messages for every property, and an unknown name gives
            // an empty sequence instead of null.
            if (propertyName == null)
            {
                return GetErrorsAndWarnings();
            }

            List<ValidationMessage> msgs;
            validationMessages.TryGetValue(propertyName, out msgs);
            return msgs ?? Enumerable.Empty<ValidationMessage>();
        }

        public void Validate(object instance)
        {
            lock (lockValidation)
            {
                //do the validation
                var context = new ValidationContext(instance, ServiceProvider,
                    null);

                var validationMsgs = new List<ValidationMessage>();

                var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                // With validateAllProperties set, every property attribute is checked, not only
                // Required attributes.
                Validator.TryValidateObject(instance, context, validationResults,
                    validateAllProperties: true);
                // Messages are keyed by member name, so a plain result that names no member would
                // add nothing in the loop below.
                Trace.Assert(validationResults.All(r => r.MemberNames.Any()));

                foreach (var result in validationResults)
                {
                    // Types are compared exactly. A plain result becomes one Error message per
                    // member name, an AggregateValidationResult adds its own prebuilt messages,
                    // and any other ValidationResult subclass is ignored.
                    if (result.GetType() == typeof(System.ComponentModel.DataAnnotations.ValidationResult))
                    {
                        foreach (var memberName in result.MemberNames)
                        {
                            validationMsgs.Add(new ValidationMessage(MessageType.Error, instance, memberName, result.ErrorMessage));
                        }
                    }
                    else if (result.GetType() == typeof(AggregateValidationResult))
                    {
                        validationMsgs.AddRange(((AggregateValidationResult) result).ValidationMessages);
                    }
                }

                // ToList takes a snapshot so entries can be removed while iterating. A property
                // that had messages before but has none now, such as a field that was just
                // corrected, is removed, and the callback is raised for it.
                foreach (var kv in validationMessages.ToList())
                {
                    if (validationMsgs.All(r => r.PropertyName != kv.Key))
                    {
                        List<ValidationMessage> msgs;
                        validationMessages.TryRemove(kv.Key, out msgs);
                        raiseErrorsChanged(kv.Key);
                    }
                }

                // Group the results by property name and
                // then convert and add each group to our list of results.
                var grouped = from result in validationMsgs
                              group result by result.PropertyName
                into grp
                              select grp;
                // Each property with messages gets its whole list replaced rather than merged, and
                // the callback fires for it even when the messages match the previous ones.
                foreach (var group in grouped)
                {
                    var name = group.Key;
                    if (validationMessages.ContainsKey(name))
                    {
                        List<ValidationMessage> msgs;
                        validationMessages.TryRemove(name, out msgs);
                    }

                    validationMessages.TryAdd(name, group.ToList());

                    raiseErrorsChanged(name);
                }
            }
        }
    }
}
