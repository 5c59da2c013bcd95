using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Properties;

namespace JalreZa.Validation
{
    /// <summary>
    /// Registers the rules of a business type and checks them for one object, keeping its broken
    /// rules. The broken rules travel with the object; the target and handlers do not.
    /// </summary>
    [Serializable]
    public sealed class ValidationRules : MobileObject
    {
        [NonSerialized]
        private object _target;
        [NonSerialized]
        private ValidatingRulesCollection _validatingRules;
        private BrokenRulesCollection _brokenRules = new BrokenRulesCollection();

        public ValidationRules(object target)
        {
            SetTarget(target);
        }

        private ValidationRules(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public object Target => _target;

        public void SetTarget(object target)
        {
            _target = target;
        }

        /// <summary>
        /// While true, no rule is checked; resuming re-runs nothing.
        /// </summary>
        public bool SuppressRuleChecking { get; set; }

        /// <summary>
        /// True when no rule of Error severity is broken.
        /// </summary>
        public bool IsValid
        {
            get
            {
                lock (_brokenRules)
                    return !_brokenRules.Any(i => i.Severity == RuleSeverity.Error);
            }
        }

        /// <summary>
        /// True while an async rule is running.
        /// </summary>
        public bool IsValidating
        {
            get
            {
                lock (ValidatingRules)
                    return ValidatingRules.Count > 0;
            }
        }

        public BrokenRulesCollection GetBrokenRules()
        {
            return _brokenRules;
        }

        internal ValidatingRulesCollection ValidatingRules => _validatingRules ?? (_validatingRules = new ValidatingRulesCollection());

        #region Rule registration

        /// <summary>
        /// Rules are shared by every object of the target's type, so an instance method of the
        /// target's type is refused.
        /// </summary>
        public void AddRule(RuleHandler handler, RuleArgs args, int priority = 0)
        {
            AddRule(handler, new RuleMethod(handler, args, priority));
        }

        public void AddRule<T, R>(RuleHandler<T, R> handler, R args, int priority = 0) where R : RuleArgs
        {
            AddRule(handler, new RuleMethod<T, R>(handler, args, priority));
        }

        public void AddRule(AsyncRuleHandler handler, AsyncRuleArgs args, RuleSeverity severity = RuleSeverity.Error)
        {
            AddRule(handler, new AsyncRuleMethod(handler, args, severity));
        }

        private void AddRule(Delegate handler, IRuleMethod rule)
        {
            if (!handler.Method.IsStatic && handler.Method.DeclaringType.IsInstanceOfType(_target))
                throw new ArgumentException(Resources.InvalidRuleMethodException, nameof(handler));
            SharedValidationRules.AddRule(_target.GetType(), rule);
        }

        #endregion

        #region Rule checking

        /// <summary>
        /// Checks every rule of the target's type.
        /// </summary>
        public void CheckRules()
        {
            if (SuppressRuleChecking)
                return;
            foreach (var rule in SharedValidationRules.GetRules(_target.GetType()))
                CheckRule(rule);
        }

        public string[] CheckRules(IPropertyInfo propertyInfo)
        {
            return CheckRules(propertyInfo.Name);
        }

        /// <summary>
        /// Checks the rules of one property and returns the names of the properties whose state
        /// the rules touched, the property itself first.
        /// </summary>
        public string[] CheckRules(string propertyName)
        {
            var result = new List<string> { propertyName };
            if (SuppressRuleChecking)
                return result.ToArray();

            foreach (var rule in SharedValidationRules.GetRules(_target.GetType()))
            {
                if (rule is IAsyncRuleMethod asyncRule)
                {
                    if (!asyncRule.AsyncRuleArgs.Properties.Any(i => i.Name == propertyName))
                        continue;
                    result.AddRange(asyncRule.AsyncRuleArgs.Properties.Select(i => i.Name));
                }
                else if (rule.RuleArgs.PropertyName != propertyName)
                    continue;
                CheckRule(rule);
            }
            return result.Distinct().ToArray();
        }

        private void CheckRule(IRuleMethod rule)
        {
            if (rule is IAsyncRuleMethod asyncRule)
            {
                lock (ValidatingRules)
                    ValidatingRules.Add(asyncRule);
                asyncRule.Invoke(_target, AsyncRuleComplete);
                return;
            }

            RuleResult result;
            try
            {
                result = rule.Invoke(_target);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format(Resources.ValidationRulesException, rule.RuleName, rule.RuleArgs.PropertyName), ex);
            }

            if (result.IsSuccess)
                _brokenRules.Remove(rule.RuleName);
            else
                _brokenRules.Add(rule, result);
        }

        /// <summary>
        /// The broken rules are updated before the rule leaves the running list, so handlers of
        /// the removal already see the result.
        /// </summary>
        private void AsyncRuleComplete(object sender, AsyncRuleResult result)
        {
            var rule = (IAsyncRuleMethod)sender;
            if (result.Result)
                _brokenRules.Remove(rule.RuleName);
            else
                _brokenRules.Add(rule, result);

            lock (ValidatingRules)
                ValidatingRules.Remove(rule);
        }

        #endregion

        #region Serialization

        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);
            info.AddValue("_brokenRules", _brokenRules);
        }

        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);
            _brokenRules = (BrokenRulesCollection)info.GetValue("_brokenRules", typeof(BrokenRulesCollection));
        }

        #endregion

        #region Running async rules

        public enum CollectionChangedAction
        {
            Add,
            Remove,
            Reset
        }

        public sealed class CollectionChangedEventArgs : EventArgs
        {
            internal CollectionChangedEventArgs(CollectionChangedAction action, IList newItems, IList oldItems)
            {
                Action = action;
                NewItems = newItems;
                OldItems = oldItems;
            }

            public CollectionChangedAction Action { get; private set; }

            public IList NewItems { get; private set; }

            public IList OldItems { get; private set; }
        }

        /// <summary>
        /// The async rules that are running; a rule started twice is listed twice. Callers lock
        /// the collection itself.
        /// </summary>
        internal sealed class ValidatingRulesCollection
        {
            private readonly List<IAsyncRuleMethod> _items = new List<IAsyncRuleMethod>();

            public event EventHandler<CollectionChangedEventArgs> CollectionChanged;

            public int Count => _items.Count;

            public bool Contains(IAsyncRuleMethod item)
            {
                return _items.Contains(item);
            }

            public void Add(IAsyncRuleMethod item)
            {
                _items.Add(item);
                CollectionChanged?.Invoke(this, new CollectionChangedEventArgs(CollectionChangedAction.Add, new[] { item }, null));
            }

            public void Remove(IAsyncRuleMethod item)
            {
                if (_items.Remove(item))
                    CollectionChanged?.Invoke(this, new CollectionChangedEventArgs(CollectionChangedAction.Remove, null, new[] { item }));
            }
        }

        #endregion
    }
}
