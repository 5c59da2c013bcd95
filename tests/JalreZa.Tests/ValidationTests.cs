/*
 * Tests of the business-object validation engine. They cover built-in rules (required, length,
 * range, pattern, URI, bar code, XML characters, storable characters, two-property comparison),
 * typed custom rules with priorities, lambda rules, severities, an asynchronous rule, suppressed
 * checking, refusal to save and cloning. Sample declares one property per rule family and
 * registers every rule in AddBusinessRules. Tests set a property and read the broken-rule
 * descriptions through Broken. Refusing registers one of its own instance methods, which the
 * engine rejects as the object is constructed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using JalreZa.Business.FieldManager;
using JalreZa.Validation;
using Xunit;

namespace JalreZa.Tests
{
    public class ValidationTests
    {
        public ValidationTests()
        {
            TestHost.Ensure();
            // Makes code-page encodings available through Encoding for the rest of the process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Joins the descriptions of a property's broken rules with "|" in collection order, giving
        /// "" when none are broken.
        /// </summary>
        private static string Broken(Sample sample, string property)
        {
            return string.Join("|", sample.BrokenRulesCollection.GetBrokenRules(property).Select(i => i.Description));
        }

        [Fact]
        public void RulesBreakAndMendWithTheResourceTexts()
        {
            var sample = Sample.New();
            var errorsChanged = new List<string>();
            ((INotifyDataErrorInfo)sample).ErrorsChanged += (s, e) => errorsChanged.Add(e.PropertyName);

            // Name goes to "x" and then "", so the value really changes before it is emptied.
            sample.Name = "x";
            sample.Name = "";
            // Only the required message appears for an empty string, so the minimum-length rule
            // adds nothing there.
            Assert.Equal("Name is required.", Broken(sample, "Name"));
            Assert.False(sample.IsValid);
            Assert.True(((INotifyDataErrorInfo)sample).HasErrors);
            // INotifyDataErrorInfo exposes the same error text and raises ErrorsChanged with the
            // property name.
            Assert.Equal(new[] { "Name is required." }, ((INotifyDataErrorInfo)sample).GetErrors("Name").Cast<string>());
            Assert.Contains("Name", errorsChanged);
            // GetAllMessages carries the text together with its severity.
            Assert.Contains(new MessageInfo("Name is required.", RuleSeverity.Error), sample.GetAllMessages());

            sample.Name = "Ada";
            Assert.Equal("", Broken(sample, "Name"));
            Assert.True(sample.IsValid);
            Assert.Empty(((INotifyDataErrorInfo)sample).GetErrors("Name").Cast<string>());
        }

        [Fact]
        public void StringLengthRules()
        {
            var sample = Sample.New();
            sample.Name = "A";
            // Length 1 is below the minimum of 2, and length 7 is above the maximum of 6. Length
            // exactly 6 passes, so both bounds are inclusive.
            Assert.Equal("Name must be at least 2 characters.", Broken(sample, "Name"));
            sample.Name = "Abcdefg";
            Assert.Equal("Name can not exceed 6 characters.", Broken(sample, "Name"));
            sample.Name = "Abcdef";
            Assert.Equal("", Broken(sample, "Name"));
        }

        [Fact]
        public void ValueRangeRules()
        {
            var sample = Sample.New();
            sample.Quantity = 0;
            // The minimum of 1 is inclusive, so 0 fails. The maximum was registered with true,
            // which makes it exclusive, so 10 fails and 9 passes.
            Assert.Equal("Quantity can not be less than 1.", Broken(sample, "Quantity"));
            sample.Quantity = 10;
            Assert.Equal("Quantity must be less than 10.", Broken(sample, "Quantity"));
            sample.Quantity = 9;
            Assert.Equal("", Broken(sample, "Quantity"));

            sample.Price = 0m;
            // Price is the reverse: its minimum of 0 is exclusive, while its maximum of 1000 is
            // inclusive and printed with "N2" as 1,000.00.
            Assert.Equal("Price must be greater than 0.", Broken(sample, "Price"));
            sample.Price = 1000.5m;
            Assert.Equal("Price can not exceed 1,000.00.", Broken(sample, "Price"));
            sample.Price = 1000m;
            Assert.Equal("", Broken(sample, "Price"));

            sample.Discount = 51;
            // 51 exceeds 50. When the value is null, the maximum rule is silent and only the
            // required rule reports.
            Assert.Equal("Discount can not exceed 50.", Broken(sample, "Discount"));
            sample.Discount = null;
            Assert.Equal("Discount is required.", Broken(sample, "Discount"));
        }

        [Fact]
        public void PatternAndFormatRules()
        {
            var sample = Sample.New();
            sample.Email = "not an address";
            Assert.Equal("Email does not match the required pattern.", Broken(sample, "Email"));
            sample.Email = "ada@example.org";
            Assert.Equal("", Broken(sample, "Email"));

            sample.Web = "no uri";
            Assert.Equal("Web is not a well-formed URI.", Broken(sample, "Web"));
            sample.Web = "https://example.org/a";
            Assert.Equal("", Broken(sample, "Web"));

            sample.Ean = "00000018";
            // EAN-8 check digit: the digits 0000001 are weighted 3,1,3,1,3,1,3 from the left,
            // giving a sum of 3, and (10 - 3) mod 10 = 7. So 00000017 passes and 00000018 fails.
            Assert.Equal("Ean is not a well-formed EAN bar code.", Broken(sample, "Ean"));
            sample.Ean = "00000017";
            Assert.Equal("", Broken(sample, "Ean"));
            // BarCodeType 2 switches the same rule to Code 39. It rejects lower-case "abc" and
            // accepts upper-case letters, digits and a hyphen.
            sample.BarCodeType = 2;
            sample.Ean = "abc";
            Assert.Equal("Ean is not a well-formed Code 39 bar code.", Broken(sample, "Ean"));
            sample.Ean = "ABC-12";
            Assert.Equal("", Broken(sample, "Ean"));

            sample.Note = "abc";
            Assert.Equal("Note does not match the required pattern.", Broken(sample, "Note"));
            // With null, the pattern rule converts the value to "", which matches "^$", so only
            // the required rule reports.
            sample.Note = null;
            Assert.Equal("Note is required.", Broken(sample, "Note"));
        }

        [Fact]
        public void CharacterRulesReportRowAndColumn()
        {
            var sample = Sample.New();
            sample.Xml = "ab\r\nc\u0001";
            Assert.Equal("Xml contains a character that is not allowed in XML (row 2, column 2).", Broken(sample, "Xml"));
            sample.Xml = "ab\r\nc";
            Assert.Equal("", Broken(sample, "Xml"));
            sample.Xml = "ab\r\nc\U0001F600";
            // A complete surrogate pair is allowed.
            Assert.Equal("", Broken(sample, "Xml"));
            sample.Xml = "\U0001F600\ud83d";
            // The emoji takes two columns as UTF-16 units, so the lone high surrogate after it is
            // reported at column 3.
            Assert.Equal("Xml contains a character that is not allowed in XML (row 1, column 3).", Broken(sample, "Xml"));

            sample.Legacy = "Žluťoučký kůň";
            Assert.Equal("", Broken(sample, "Legacy"));
            sample.Legacy = "ok\r\nno €\u4e2d";
            // Row 2 reads n, o, space, €, 中. Column 5 is reported, so € can be stored and 中 is the
            // first character that cannot.
            Assert.Equal("Legacy contains a character that can not be stored (row 2, column 5).", Broken(sample, "Legacy"));
        }

        [Fact]
        public void CompareRuleChecksTwoProperties()
        {
            var sample = Sample.New();
            // To is set first, so the check on From compares against it. The broken rule is
            // reported on From.
            sample.To = new DateTime(2026, 5, 1);
            sample.From = new DateTime(2026, 5, 2);
            Assert.Equal("From must be less than or equal to To.", Broken(sample, "From"));
            sample.From = new DateTime(2026, 4, 30);
            Assert.Equal("", Broken(sample, "From"));
        }

        [Fact]
        public void TwoRulesOfOneMethodOnOnePropertyKeepTheirOwnResults()
        {
            var sample = Sample.New();
            sample.Tag = "abc1";
            var broken = sample.BrokenRulesCollection.GetBrokenRules("Tag").Single();
            // The two pattern rules on Tag get distinct rule names that contain their patterns.
            // "abc1" breaks only "^[A-Z]", and a clone reports the same name.
            Assert.Contains("^[A-Z]", broken.RuleName);
            Assert.Equal(broken.RuleName, sample.Clone().BrokenRulesCollection.GetBrokenRules("Tag").Single().RuleName);
            sample.Tag = "Abc1";
            Assert.Equal("", Broken(sample, "Tag"));
        }

        [Fact]
        public void LambdaRulesRunAndInstanceMethodsOfTheTargetAreRefused()
        {
            var sample = Sample.New();
            sample.Tag = "A b1";
            // "A b1" satisfies both patterns but fails the lambda rule.
            Assert.Equal("Tag has a space.", Broken(sample, "Tag"));
            // The refusal happens while the object is constructed, when AddBusinessRules runs.
            var error = Assert.Throws<ArgumentException>(() => new Refusing());
            Assert.StartsWith("Invalid rule method (instance methods of the target object not allowed).", error.Message);
        }

        [Fact]
        public void CustomRulesRunInPriorityOrder()
        {
            var sample = Sample.New();
            sample.Code = "x";
            // CodePrefix has priority 0 and runs before CodeLength with priority 1, even though it
            // was added later. The descriptions follow that order.
            Assert.Equal("Code must start with A.|Code must have 3 characters.", Broken(sample, "Code"));
            sample.Code = "Abc";
            Assert.Equal("", Broken(sample, "Code"));
        }

        [Fact]
        public void WarningsAndInformationLeaveTheObjectValid()
        {
            var sample = Sample.New();
            sample.Remark = "todo";
            // A warning is listed as a broken rule but leaves IsValid true.
            Assert.True(sample.IsValid);
            Assert.Equal(RuleSeverity.Warning, sample.BrokenRulesCollection.Single().Severity);
            Assert.Contains(new MessageInfo("Remark still says todo.", RuleSeverity.Warning), sample.GetAllMessages());
            // GetErrors returns nothing for Remark, because its only broken rule is a warning.
            Assert.Empty(((System.ComponentModel.INotifyDataErrorInfo)sample).GetErrors("Remark").Cast<string>());
        }

        [Fact]
        public async Task AsyncRuleKeepsTheObjectBusyUntilItCompletes()
        {
            var sample = Sample.New();
            // Name is made valid so that only the asynchronous Login rule decides the outcome.
            sample.Name = "Ada";
            // The static source is replaced so that LoginFree waits on one this test controls.
            Sample.Checking = new TaskCompletionSource<bool>();
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline
            // inside the PropertyChanged handler.
            var idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            sample.PropertyChanged += (s, e) => { if (e.PropertyName == "IsBusy" && !sample.IsBusy) idle.TrySetResult(true); };

            // The rule is now waiting on Checking, so the object stays busy and Save throws while
            // it is.
            sample.Login = "taken";
            Assert.True(sample.IsBusy);
            Assert.Throws<ValidationException>(() => sample.Save());

            // Releases the rule. Its continuation records the failure for "taken" and completes,
            // IsBusy turns false, and idle is set. The wait gives up after 10 seconds.
            Sample.Checking.SetResult(true);
            await idle.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Login taken is in use.", Broken(sample, "Login"));
            Assert.False(sample.IsValid);
        }

        [Fact]
        public void SuppressedRulesAreCheckedOnDemand()
        {
            var sample = Sample.New();
            // While suppressed, setting Name to "" breaks nothing, and resuming does not recheck
            // on its own (481).
            sample.SuppressRuleChecking();
            sample.Name = "x";
            sample.Name = "";
            Assert.True(sample.IsValid);
            sample.ResumeRuleChecking();
            Assert.True(sample.IsValid);
            // CheckRules with a property name runs that property's rules and returns the names of
            // the properties it checked.
            Assert.Equal(new[] { "Name" }, sample.CheckRules("Name"));
            Assert.False(sample.IsValid);

            sample.Name = "Ada";
            sample.SuppressRuleChecking();
            sample.Quantity = 0;
            sample.ResumeRuleChecking();
            // CheckRules without arguments runs the rules of every property, which catches the
            // Quantity change made while suppressed.
            sample.CheckRules();
            Assert.Equal("Quantity can not be less than 1.", Broken(sample, "Quantity"));
        }

        [Fact]
        public void AnInvalidObjectIsNotSaved()
        {
            // Compared after the failed Save, this count shows the object never reached the data
            // portal.
            var hooks = TestServices.PortalHooks.Count;
            var sample = Sample.New();
            // A new object has an empty Name, so checking all rules leaves it invalid.
            sample.CheckRules();
            var error = Assert.Throws<ValidationException>(() => sample.Save());
            Assert.Equal("Object is not valid and can not be saved.", error.Message);
            Assert.Equal(hooks, TestServices.PortalHooks.Count);
        }

        [Fact]
        public void BrokenRulesSurviveAClone()
        {
            var sample = Sample.New();
            sample.CheckRules();
            sample.Remark = "todo";
            var clone = sample.Clone();
            Assert.NotSame(sample, clone);
            // The clone is a separate instance with the same unique id, and the same broken rules
            // in the same order.
            Assert.True(clone.EqualsByUniqueID(sample));
            Assert.False(clone.IsValid);
            Assert.Equal(sample.BrokenRulesCollection.Select(i => i.RuleName + i.Description + i.Severity),
                clone.BrokenRulesCollection.Select(i => i.RuleName + i.Description + i.Severity));
            // Fixing the clone leaves the original's broken rules as they were.
            clone.Name = "Ada";
            Assert.Equal("", Broken(clone, "Name"));
            Assert.Equal("Name is required.", Broken(sample, "Name"));
        }
    }

    /// <summary>
    /// Rule arguments for the typed Code rules. Prefix is the text that CodePrefix requires the
    /// code to start with.
    /// </summary>
    public sealed class CodeRuleArgs : RuleArgs
    {
        public CodeRuleArgs(IPropertyInfo propertyInfo, string prefix) : base(propertyInfo)
        {
            Prefix = prefix;
        }

        public string Prefix { get; private set; }
    }

    /// <summary>
    /// An object with one property per rule family.
    /// </summary>
    [Serializable]
    public sealed class Sample : BusinessBase<Sample>
    {
        /// <summary>
        /// A static field that LoginFree reads each time it runs. Tests assign a fresh source
        /// before they trigger the rule.
        /// </summary>
        public static TaskCompletionSource<bool> Checking = new TaskCompletionSource<bool>();

        public static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name);
        public string Name { get { return GetProperty(NameProperty); } set { SetProperty(NameProperty, value); } }
        public static readonly IPropertyInfo<int> QuantityProperty = RegisterProperty<int>(p => p.Quantity, "Quantity", 5);
        public int Quantity { get { return GetProperty(QuantityProperty); } set { SetProperty(QuantityProperty, value); } }
        public static readonly IPropertyInfo<decimal> PriceProperty = RegisterProperty<decimal>(p => p.Price, "Price", 1m);
        public decimal Price { get { return GetProperty(PriceProperty); } set { SetProperty(PriceProperty, value); } }
        public static readonly IPropertyInfo<int?> DiscountProperty = RegisterProperty<int?>(p => p.Discount);
        public int? Discount { get { return GetProperty(DiscountProperty); } set { SetProperty(DiscountProperty, value); } }
        public static readonly IPropertyInfo<string> EmailProperty = RegisterProperty<string>(p => p.Email);
        public string Email { get { return GetProperty(EmailProperty); } set { SetProperty(EmailProperty, value); } }
        public static readonly IPropertyInfo<string> WebProperty = RegisterProperty<string>(p => p.Web);
        public string Web { get { return GetProperty(WebProperty); } set { SetProperty(WebProperty, value); } }
        public static readonly IPropertyInfo<string> EanProperty = RegisterProperty<string>(p => p.Ean);
        public string Ean { get { return GetProperty(EanProperty); } set { SetProperty(EanProperty, value); } }
        public static readonly IPropertyInfo<int> BarCodeTypeProperty = RegisterProperty<int>(p => p.BarCodeType, "Bar code type", 1);
        public int BarCodeType { get { return GetProperty(BarCodeTypeProperty); } set { SetProperty(BarCodeTypeProperty, value); } }
        public static readonly IPropertyInfo<string> XmlProperty = RegisterProperty<string>(p => p.Xml);
        public string Xml { get { return GetProperty(XmlProperty); } set { SetProperty(XmlProperty, value); } }
        public static readonly IPropertyInfo<string> LegacyProperty = RegisterProperty<string>(p => p.Legacy);
        public string Legacy { get { return GetProperty(LegacyProperty); } set { SetProperty(LegacyProperty, value); } }
        public static readonly IPropertyInfo<DateTime> FromProperty = RegisterProperty<DateTime>(p => p.From);
        public DateTime From { get { return GetProperty(FromProperty); } set { SetProperty(FromProperty, value); } }
        public static readonly IPropertyInfo<DateTime> ToProperty = RegisterProperty<DateTime>(p => p.To);
        public DateTime To { get { return GetProperty(ToProperty); } set { SetProperty(ToProperty, value); } }
        public static readonly IPropertyInfo<string> CodeProperty = RegisterProperty<string>(p => p.Code);
        public string Code { get { return GetProperty(CodeProperty); } set { SetProperty(CodeProperty, value); } }
        public static readonly IPropertyInfo<string> RemarkProperty = RegisterProperty<string>(p => p.Remark);
        public string Remark { get { return GetProperty(RemarkProperty); } set { SetProperty(RemarkProperty, value); } }
        public static readonly IPropertyInfo<string> LoginProperty = RegisterProperty<string>(p => p.Login);
        public string Login { get { return GetProperty(LoginProperty); } set { SetProperty(LoginProperty, value); } }
        public static readonly IPropertyInfo<string> TagProperty = RegisterProperty<string>(p => p.Tag);
        public string Tag { get { return GetProperty(TagProperty); } set { SetProperty(TagProperty, value); } }
        public static readonly IPropertyInfo<string> NoteProperty = RegisterProperty<string>(p => p.Note);
        public string Note { get { return GetProperty(NoteProperty); } set { SetProperty(NoteProperty, value); } }

        protected override void AddBusinessRules()
        {
            // Each AddRule binds a rule method to one property through its arguments. Several
            // rules may share a property.
            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(NameProperty));
            ValidationRules.AddRule(CommonRules.StringMinLength, new CommonRules.MinLengthRuleArgs(NameProperty, 2));
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(NameProperty, 6));
            ValidationRules.AddRule(CommonRules.MinValue<int>, new CommonRules.MinValueRuleArgs<int>(QuantityProperty, 1));
            // The extra true makes this maximum exclusive, so 10 fails.
            ValidationRules.AddRule(CommonRules.MaxValue<int>, new CommonRules.MaxValueRuleArgs<int>(QuantityProperty, 10, true));
            ValidationRules.AddRule(CommonRules.MinValue<decimal>, new CommonRules.MinValueRuleArgs<decimal>(PriceProperty, 0m, true));
            // "N2" is the format used to print the limit in the message.
            ValidationRules.AddRule(CommonRules.MaxValue<decimal>, new CommonRules.MaxValueRuleArgs<decimal>(PriceProperty, 1000m, "N2"));
            ValidationRules.AddRule(CommonRules.NullableMaxValue<int>, new CommonRules.MaxValueRuleArgs<int>(DiscountProperty, 50));
            ValidationRules.AddRule(CommonRules.NullableValueRequired<int>, new RuleArgs(DiscountProperty));
            // NullResultOptions.ReturnTrue makes a null Email count as a match.
            ValidationRules.AddRule(CommonRules.RegExMatch, new CommonRules.RegExRuleArgs(EmailProperty, CommonRules.RegExPatterns.Email, CommonRules.RegExRuleArgs.NullResultOptions.ReturnTrue));
            ValidationRules.AddRule(CommonRules.UriWellFormed, new RuleArgs(WebProperty));
            // EanRuleArgs also carries BarCodeTypeProperty, whose value selects EAN or Code 39.
            ValidationRules.AddRule(CommonRules.EanWellFormed, new CommonRules.EanRuleArgs(EanProperty, BarCodeTypeProperty));
            ValidationRules.AddRule(CommonRules.ValidXmlCharacters, new RuleArgs(XmlProperty));
            ValidationRules.AddRule(CommonRules.NonUnicodeCharacters, new RuleArgs(LegacyProperty));
            ValidationRules.AddRule(CommonRules.Compare<DateTime>, new CommonRules.CompareRuleArgs(FromProperty, ToProperty, CommonRules.Operator.LessThanOrEqual));
            // The last argument is the priority. CodeLength gets 1, so it runs after CodePrefix
            // with 0.
            ValidationRules.AddRule<Sample, CodeRuleArgs>(CodeLength, new CodeRuleArgs(CodeProperty, "A"), 1);
            ValidationRules.AddRule<Sample, CodeRuleArgs>(CodePrefix, new CodeRuleArgs(CodeProperty, "A"), 0);
            // Warning severity lists the rule as broken without making the object invalid.
            ValidationRules.AddRule(RemarkTodo, new RuleArgs(RemarkProperty, RuleSeverity.Warning));
            // AsyncRuleArgs marks LoginFree as asynchronous: it finishes through its context
            // rather than by returning a result.
            ValidationRules.AddRule(LoginFree, new AsyncRuleArgs(LoginProperty));
            ValidationRules.AddRule(CommonRules.RegExMatch, new CommonRules.RegExRuleArgs(TagProperty, "^[A-Z]"));
            ValidationRules.AddRule(CommonRules.RegExMatch, new CommonRules.RegExRuleArgs(TagProperty, @"\d$"));
            ValidationRules.AddRule(CommonRules.ValueRequired<string>, new RuleArgs(NoteProperty));
            // ConvertToEmptyString matches a null Note as "", which "^$" accepts, leaving null to
            // the required rule.
            ValidationRules.AddRule(CommonRules.RegExMatch, new CommonRules.RegExRuleArgs(NoteProperty, "^$|^[A-Z]", CommonRules.RegExRuleArgs.NullResultOptions.ConvertToEmptyString));
            // The lambda works only through its target parameter t, so it passes the engine's
            // check that refuses instance methods of the target.
            ValidationRules.AddRule<Sample, RuleArgs>((t, e) => t.Tag?.Contains(' ') == true ? RuleResult.Failure("Tag has a space.") : RuleResult.Success, new RuleArgs(TagProperty));
        }

        private static RuleResult CodePrefix(Sample target, CodeRuleArgs e)
        {
            // Builds the message from the prefix passed in the arguments, so "A" gives "Code must
            // start with A.".
            return target.Code.StartsWith(e.Prefix) ? RuleResult.Success : RuleResult.Failure("Code must start with " + e.Prefix + ".");
        }

        private static RuleResult CodeLength(Sample target, CodeRuleArgs e)
        {
            return target.Code.Length == 3 ? RuleResult.Success : RuleResult.Failure("Code must have 3 characters.");
        }

        private static RuleResult RemarkTodo(object target, RuleArgs e)
        {
            // Uses the untyped rule signature, so the target is cast to Sample.
            return ((Sample)target).Remark.Contains("todo") ? RuleResult.Failure("Remark still says todo.") : RuleResult.Success;
        }

        /// <summary>
        /// Reads Login from the context's property values, not from the object. The continuation
        /// runs once Checking completes: it sets Result false for "taken", fills in the
        /// description, and calls Complete to end the rule.
        /// </summary>
        private static void LoginFree(AsyncValidationRuleContext context)
        {
            var login = (string)context.PropertyValues["Login"];
            Checking.Task.ContinueWith(t =>
            {
                context.Result.Result = login != "taken";
                context.Result.Description = "Login " + login + " is in use.";
                context.Complete();
            });
        }

        /// <summary>
        /// The constructors are private, so tests create objects here.
        /// </summary>
        public static Sample New()
        {
            return new Sample();
        }

        private Sample()
        {
        }

        /// <summary>
        /// The constructor that [Serializable] deserialization calls, handing the data to the base
        /// class.
        /// </summary>
        private Sample(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// An object that registers an instance method of its own as a rule.
    /// </summary>
    [Serializable]
    public sealed class Refusing : BusinessBase<Refusing>
    {
        public static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name);
        public string Name { get { return GetProperty(NameProperty); } set { SetProperty(NameProperty, value); } }

        protected override void AddBusinessRules()
        {
            // NameRequired is an instance method of this object, so AddRule throws the
            // ArgumentException checked in the validation tests.
            ValidationRules.AddRule(NameRequired, new RuleArgs(NameProperty));
        }

        private RuleResult NameRequired(object target, RuleArgs e)
        {
            // The rule reads the object's own Name rather than its target argument.
            return string.IsNullOrEmpty(Name) ? RuleResult.Failure("Name is required.") : RuleResult.Success;
        }
    }
}
