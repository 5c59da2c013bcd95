using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Xml;
using JalreZa.Business;
using JalreZa.Properties;
using FieldManager = JalreZa.Business.FieldManager;

namespace JalreZa.Validation
{
    /// <summary>
    /// Contains common rules that may be used through a consumer-defined rule inside <see cref="IBusinessRules.AddRule"/>.
    /// </summary>
    public static class CommonRules
    {
        /// <summary>
        /// Rule arguments containing information about the maximim length of a string.
        /// </summary>
        /// <see cref="StringMaxLength"/>
        public class MaxLengthRuleArgs : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets the maximum length of the <see cref="String"/> to be validated by the <see cref="StringMaxLength"/>.
            /// </summary>
            /// <value>
            /// The maximum length of the <see cref="String"/> that will be validated by the <see cref="StringMaxLength"/> rule.
            /// </value>
            public int MaxLength
            {
                get { return (int) this["MaxLength"]; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MaxLengthRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="maxLength"><see cref="Int32"/> that represents the maximum length of the <see cref="String"/>.</param>
            public MaxLengthRuleArgs(FieldManager.IPropertyInfo propertyInfo, int maxLength) : base(propertyInfo)
            {
                // StringMaxLength reads "MaxLength" as int and "Format" as string by these key
                // names. Both constructors must set both keys; an empty Format means plain
                // ToString.
                this["MaxLength"] = maxLength;
                this["Format"] = string.Empty;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MaxLengthRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="maxLength"><see cref="Int32"/> that represents the maximum length of the <see cref="String"/>.</param>
            /// <param name="format"><see cref="String"/> that represents the format of the maximum length that will be in the generated <see cref="IRuleMessage"/>.</param>
            public MaxLengthRuleArgs(FieldManager.IPropertyInfo propertyInfo, int maxLength, string format) : base(propertyInfo)
            {
                this["MaxLength"] = maxLength;
                this["Format"] = format;
            }
        }

        /// <summary>
        /// Rule arguments containing information about the minimum length of a string.
        /// </summary>
        /// <see cref="StringMinLength"/>
        public class MinLengthRuleArgs : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets the minimum length of the <see cref="String"/> to be validated by the <see cref="StringMinLength"/>.
            /// </summary>
            /// <value>
            /// The minimum length of the <see cref="String"/> that will be validated by the <see cref="StringMinLength"/> rule.
            /// </value>
            public int MinLength
            {
                get { return (int) this["MinLength"]; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MinLengthRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="minLength"><see cref="Int32"/> that represents the minimum length of the <see cref="String"/>.</param>
            public MinLengthRuleArgs(FieldManager.IPropertyInfo propertyInfo, int minLength) : base(propertyInfo)
            {
                // StringMinLength reads "MinLength" as int and "Format" as string by these key
                // names. An empty Format means plain ToString.
                this["MinLength"] = minLength;
                this["Format"] = string.Empty;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MinLengthRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="minLength"><see cref="Int32"/> that represents the minimum length of the <see cref="String"/>.</param>
            /// <param name="format"><see cref="String"/> that represents the format of the minimum length that will be in the generated <see cref="IRuleMessage"/>.</param>
            public MinLengthRuleArgs(FieldManager.IPropertyInfo propertyInfo, int minLength, string format) : base(propertyInfo)
            {
                this["MinLength"] = minLength;
                this["Format"] = format;
            }
        }

        /// <summary>
        /// Rule arguments containing information about the maximum value of the validated property.
        /// </summary>
        /// <see cref="MaxValue"/>
        public class MaxValueRuleArgs<T> : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets the maximum value to be validated by the <see cref="MaxValue"/>.
            /// </summary>
            /// <value>
            /// The maximum value that will be validated by the <see cref="MaxValue"/> rule.
            /// </value>
            public T MaxValue
            {
                get { return (T) this["MaxValue"]; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MaxValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="maxValue"><see cref="T"/> that represents the maximum value of the property.</param>
            public MaxValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T maxValue) : base(propertyInfo)
            {
                // MaxValue and NullableMaxValue read "MaxValue", "Exclusive" as bool and "Format"
                // as string by name. Every constructor sets all of them, and the defaults are
                // inclusive with no format.
                this["MaxValue"] = maxValue;
                this["Exclusive"] = false;
                this["Format"] = string.Empty;
                this["ValueType"] = typeof(T).FullName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MaxValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property</param>
            /// <param name="maxValue"><see cref="T"/> that represents the maximum value of the property.</param>
            /// <param name="exclusive"><see cref="Boolean"/> indicating whether the maximum value should be validated exclusively or inclusively.</param>
            public MaxValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T maxValue, bool exclusive) : base(propertyInfo)
            {
                this["MaxValue"] = maxValue;
                this["Exclusive"] = exclusive;
                this["Format"] = string.Empty;
                this["ValueType"] = typeof(T).FullName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MaxValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="maxValue"><see cref="T"/> that represents the maximum value of the property.</param>
            /// <param name="format"><see cref="String"/> that represents the format of the maximum value that will be in the generated <see cref="IRuleMessage"/>.</param>
            public MaxValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T maxValue, string format) : base(propertyInfo)
            {
                this["MaxValue"] = maxValue;
                this["Exclusive"] = false;
                this["Format"] = format;
                this["ValueType"] = typeof(T).FullName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MaxValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="maxValue"><see cref="T"/> that represents the maximum value of the property.</param>
            /// <param name="exclusive"><see cref="Boolean"/> indicating whether the maximum value should be validated exclusively or inclusively.</param>
            /// <param name="format"><see cref="String"/> that represents the format of the maximum value that will be in the generated <see cref="IRuleMessage"/>.</param>
            public MaxValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T maxValue, bool exclusive, string format) : base(propertyInfo)
            {
                this["MaxValue"] = maxValue;
                this["Exclusive"] = exclusive;
                this["Format"] = format;
                this["ValueType"] = typeof(T).FullName;
            }
        }

        /// <summary>
        /// Rule arguments containing information about the minimum value of the validated property.
        /// </summary>
        /// <see cref="MinValue"/>
        public class MinValueRuleArgs<T> : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets the minimum value to be validated by the <see cref="MinValue"/>.
            /// </summary>
            /// <value>
            /// The minimum value that will be validated by the <see cref="MinValue"/> rule.
            /// </value>
            public T MinValue
            {
                get { return (T) this["MinValue"]; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MinValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="minValue"><see cref="T"/> that represents the minimum value of the property.</param>
            public MinValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T minValue) : base(propertyInfo)
            {
                // MinValue and NullableMinValue read "MinValue", "Exclusive" as bool and "Format"
                // as string by name. Every constructor sets all of them, and the defaults are
                // inclusive with no format.
                this["MinValue"] = minValue;
                this["Exclusive"] = false;
                this["Format"] = string.Empty;
                this["ValueType"] = typeof(T).FullName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MinValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="minValue"><see cref="T"/> that represents the minimum value of the property.</param>
            /// <param name="exclusive"><see cref="Boolean"/> indicating whether the minimum value should be validated exclusively or inclusively.</param>
            public MinValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T minValue, bool exclusive) : base(propertyInfo)
            {
                this["MinValue"] = minValue;
                this["Exclusive"] = exclusive;
                this["Format"] = string.Empty;
                this["ValueType"] = typeof(T).FullName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MinValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="minValue"><see cref="T"/> that represents the minimum value of the property.</param>
            /// <param name="format"><see cref="String"/> that represents the format of the minimum value that will be in the generated <see cref="IRuleMessage"/>.</param>
            public MinValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T minValue, string format) : base(propertyInfo)
            {
                this["MinValue"] = minValue;
                this["Exclusive"] = false;
                this["Format"] = format;
                this["ValueType"] = typeof(T).FullName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.MinValueRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="minValue"><see cref="T"/> that represents the minimum value of the property.</param>
            /// <param name="exclusive"><see cref="Boolean"/> indicating whether the minimum value should be validated exclusively or inclusively.</param>
            /// <param name="format"><see cref="String"/> that represents the format of the minimum value that will be in the generated <see cref="IRuleMessage"/>.</param>
            public MinValueRuleArgs(FieldManager.IPropertyInfo propertyInfo, T minValue, bool exclusive, string format) : base(propertyInfo)
            {
                this["MinValue"] = minValue;
                this["Exclusive"] = exclusive;
                this["Format"] = format;
                this["ValueType"] = typeof(T).FullName;
            }
        }

        /// <summary>
        /// Defines possible regular expression patterns to be used within the <see cref="RegExMatch"/> rule.
        /// </summary>
        public enum RegExPatterns
        {
            /// <summary>
            /// Numbers like Social Security Number.
            /// </summary>
            SSN,
            /// <summary>
            /// A single email address.
            /// </summary>
            Email,
            /// <summary>
            /// Multiple email addresses separated by semicolons.
            /// </summary>
            Emails,
            /// <summary>
            /// Phone number.
            /// </summary>
            PhoneNumber,
            /// <summary>
            /// Czech post code.
            /// </summary>
            ZipCZ,
            /// <summary>
            /// Czech business identifier.
            /// </summary>
            NumIDCZ,
            /// <summary>
            /// Czech tax identifier.
            /// </summary>
            NumTaxCZ,
            /// <summary>
            /// Slovakian business identifier.
            /// </summary>
            NumIDSK,
            /// <summary>
            /// Slovakian tax identifier.
            /// </summary>
            NumTaxSK,
            /// <summary>
            /// Slovakian VAT identifier.
            /// </summary>
            NumVATSK,
        }

        /// <summary>
        /// Rule arguments holding information about the regular expression to be used together with the <see cref="RegExMatch"/> rule.
        /// </summary>
        public class RegExRuleArgs : DecoratedRuleArgs
        {
            /// <summary>
            /// Defines possible behaviors of the <see cref="RegExMatch"/> rule when the validated property is null.
            /// </summary>
            public enum NullResultOptions
            {
                /// <summary>
                /// <see cref="RegExMatch"/> will return false.
                /// </summary>
                ReturnFalse,
                /// <summary>
                /// <see cref="RegExMatch"/> will return true.
                /// </summary>
                ReturnTrue,
                /// <summary>
                /// <see cref="RegExMatch"/> will handle the property value as an empty string. This may allow you to use a regular expression
                /// that decides whether the rule will be passed or not based on a null or empty value. For example, present a true regular expression
                /// when <see cref="RegExRuleArgs.RegEx"/> are null or empty and a false regular expression otherwise.
                /// </summary>
                ConvertToEmptyString
            }

            /// <summary>
            /// Gets the regular expression that is used to validate the property value.
            /// </summary>
            /// <value>
            /// A regular expression that is used in the <see cref="RegExMatch"/> rule.
            /// </value>
            public Regex RegEx
            {
                get { return (Regex) this["RegEx"]; }
            }

            /// <summary>
            /// Defines the behavior of the <see cref="RegExMatch"/> rule when the validated property is null.
            /// </summary>
            /// <value>
            /// A <see cref="NullResultOptions"/> indicating the behavior of the <see cref="RegExMatch"/> when the validated propery is null.
            /// </value>
            public NullResultOptions NullResult
            {
                // The key is "NullOption", which is also the key RegExMatch reads; it differs from
                // the property name.
                get { return (NullResultOptions) this["NullOption"]; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.RegExRuleArgs"/> class that will use a regular expression defined by
            /// one of the <see cref="RegExPatterns"/> enum and where a null property value will cause the rule to fail.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="pattern"><see cref="RegExPatterns"/> that should be used to validate the property.</param>
            public RegExRuleArgs(FieldManager.IPropertyInfo propertyInfo, RegExPatterns pattern) : base(propertyInfo)
            {
                // The Regex is built when the arguments are created, so an invalid pattern throws
                // ArgumentException here rather than when the rule runs.
                this["RegEx"] = new Regex(GetPattern(pattern));
                this["NullOption"] = NullResultOptions.ReturnFalse;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.RegExRuleArgs"/> class that will use a regular expression defined by
            /// the pattern parameter and where a null property value will cause the rule to fail.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="pattern"><see cref="String"/> representing a regular expression that should be used to validate the property.</param>
            public RegExRuleArgs(FieldManager.IPropertyInfo propertyInfo, string pattern) : base(propertyInfo)
            {
                // A malformed pattern string throws ArgumentException here, when the arguments are
                // built.
                this["RegEx"] = new Regex(pattern);
                this["NullOption"] = NullResultOptions.ReturnFalse;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.RegExRuleArgs"/> class that will use a pre-defined regular expression and where
            /// a null property value will cause the rule to fail.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="regEx"><see cref="System.Text.RegularExpressions.Regex"/> regular expression that should be used to validate the property.</param>
            public RegExRuleArgs(FieldManager.IPropertyInfo propertyInfo, Regex regEx) : base(propertyInfo)
            {
                this["RegEx"] = regEx;
                this["NullOption"] = NullResultOptions.ReturnFalse;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.RegExRuleArgs"/> which will use a regular expression
            /// defined by one of the <see cref="RegExPatterns"/> enum and that will handle a null property value based on the
            /// <see cref="NullResultOptions"/> parameter.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="pattern"><see cref="RegExPatterns"/> that should be used to validate the property.</param>
            /// <param name="nullResult"><see cref="NullResultOptions"/> indicating the behavior of the <see cref="RegExMatch"/> rule when
            /// the property value is null.</param>
            public RegExRuleArgs(FieldManager.IPropertyInfo propertyInfo, RegExPatterns pattern, NullResultOptions nullResult) : base(propertyInfo)
            {
                this["RegEx"] = new Regex(GetPattern(pattern));
                this["NullOption"] = nullResult;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.RegExRuleArgs"/> which will use a regular expression
            /// defined by the pattern parameter and that will handle a null property value based on the <see cref="NullResultOptions"/>
            /// parameter.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="pattern"><see cref="String"/> representing a regular expression that will be used to validate the property.</param>
            /// <param name="nullResult"><see cref="NullResultOptions"/> indicating the behavior of the <see cref="RegExMatch"/> rule when
            /// the property value is null.</param>
            public RegExRuleArgs(FieldManager.IPropertyInfo propertyInfo, string pattern, NullResultOptions nullResult) : base(propertyInfo)
            {
                this["RegEx"] = new Regex(pattern);
                this["NullOption"] = nullResult;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.RegExRuleArgs"/> class which will use a pre-defined regular expression
            /// and that will handle a null property value based on the <see cref="NullResultOptions"/> parameter.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="regEx"><see cref="Regex"/> pre-defined regular expression that will be used to validate the property.</param>
            /// <param name="nullResult"><see cref="NullResultOptions"/> indicating the behavior of the <see cref="RegExMatch"/> rule when
            /// the property value is null.</param>
            public RegExRuleArgs(FieldManager.IPropertyInfo propertyInfo, Regex regEx, NullResultOptions nullResult) : base(propertyInfo)
            {
                this["RegEx"] = regEx;
                this["NullOption"] = nullResult;
            }

            /// <summary>
            /// Gets the regular expression pattern that is defined by one of the <see cref="RegExPatterns" /> enum.
            /// </summary>
            public static string GetPattern(RegExPatterns pattern)
            {
                // These patterns check shape only; no check digit is computed for any identifier.
                switch (pattern)
                {
                    case RegExPatterns.SSN:
                        return @"^\d{3}-\d{2}-\d{4}$";
                    case RegExPatterns.Email:
                        return @"^([a-zA-Z0-9!#$%&''*+=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&''*+=?^_`{|}~-]+)*@([a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?)$";
                    case RegExPatterns.Emails:
                        return @"^([a-zA-Z0-9!#$%&''*+=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&''*+=?^_`{|}~-]+)*@([a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9]([a-zA-Z0-9-]*[a-zA-Z0-9])?(?:\s*;\s*|$))+$";
                    case RegExPatterns.PhoneNumber:
                        // An optional "+" with a one to three digit prefix, then three groups of
                        // three digits with at most one space before each. Example: "+420 123 456
                        // 789" or "123456789".
                        return @"^(\+\d{1,3})? ?[0-9]{3} ?[0-9]{3} ?[0-9]{3}$";
                    case RegExPatterns.ZipCZ:
                        // Five digits with an optional single space after the third, as in "123
                        // 45" or "12345".
                        return @"^\d{3} ?\d{2}$";
                    case RegExPatterns.NumIDCZ:
                        return @"^\d{3,8}$";
                    case RegExPatterns.NumTaxCZ:
                        // The "CZ" prefix is case-sensitive, so "cz12345678" fails.
                        return @"^CZ\d{8,10}$";
                    case RegExPatterns.NumIDSK:
                        return @"^\d{8}$";
                    case RegExPatterns.NumTaxSK:
                        return @"^\d{10}$";
                    case RegExPatterns.NumVATSK:
                        return @"^SK\d{10}$";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Defines possible comparison operators for use with the <see cref="CompareRuleArgs"/> class.
        /// </summary>
        /// <seealso cref="CompareRuleArgs"/>
        public enum Operator
        {
            /// <summary>
            /// View remarks for more information.
            /// </summary>
            /// <remarks>Represents a 'Less than' operator. Use <see cref="CompareRuleArgs"/> in the business rule to specify the property to perform the comparison against.</remarks>
            LessThan,
            /// <summary>
            /// View remarks for more information.
            /// </summary>
            /// <remarks>Represents a 'Less than, or Equal to' operator. Use <see cref="CompareRuleArgs"/> in the business rule to specify the property to perform the comparison against.</remarks>
            LessThanOrEqual,
            /// <summary>
            /// View remarks for more information.
            /// </summary>
            /// <remarks>Represents a 'Greater than' operator. Use <see cref="CompareRuleArgs"/> in the business rule to specify the property to perform the comparison against.</remarks>
            GreaterThan,
            /// <summary>
            /// View remarks for more information.
            /// </summary>
            /// <remarks>Represents a 'Greater than, or Equal to' operator. Use <see cref="CompareRuleArgs"/> in the business rule to specify the property to perform the comparison against.</remarks>
            GreaterThanOrEqual
        }

        /// <summary>
        /// Provides information about the second property that will be compared with an arbitrary value specified in <see cref="Operator"/> to ensure that the first property 
        /// conforms with the <see cref="Operator"/> value.
        /// </summary>
        /// <seealso cref="CommonRules.Compare"/>
        /// <seealso cref="CommonRules.NullableCompare"/>
        /// <seealso cref="Operator"/>
        public sealed class CompareRuleArgs : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets or sets the second <see cref="FieldManager.IPropertyInfo" /> that should be used to compare with the first property value.
            /// </summary>
            /// <value>
            /// The second <see cref="FieldManager.IPropertyInfo" /> that should be used to compare with the first property value.
            /// </value>
            public FieldManager.IPropertyInfo PropertyInfo2
            {
                // Setters are private; the value is fixed by the constructor and stored under the
                // key "PropertyInfo2".
                get { return (FieldManager.IPropertyInfo) this["PropertyInfo2"]; }
                private set { this["PropertyInfo2"] = value; }
            }

            /// <summary>
            /// Gets or sets the <see cref="Operator" /> that should be used to compare the values of the two properties.
            /// </summary>
            /// <value>
            /// The <see cref="Operator" /> that should be used to compare the values of the two properties.
            /// </value>
            public Operator Operator
            {
                get { return (Operator) this["Operator"]; }
                private set { this["Operator"] = value; }
            }

            /// <summary>
            /// Initializes a new instance of the CompareRuleArgs class using the specified <see cref="FieldManager.IPropertyInfo" /> and <see cref="Operator" />.
            /// </summary>
            /// <param name="propertyInfo1">The primary <see cref="FieldManager.IPropertyInfo" /> that should be validated by this rule</param>
            /// <param name="propertyInfo2">The <see cref="FieldManager.IPropertyInfo" /> that should be compared with the primary property.</param>
            /// <param name="op">The <see cref="Operator" /> that should be used by this rule.</param>
            public CompareRuleArgs(FieldManager.IPropertyInfo propertyInfo1, FieldManager.IPropertyInfo propertyInfo2, Operator op) : base(propertyInfo1)
            {
                this.PropertyInfo2 = propertyInfo2;
                Operator = op;
            }

            /// <summary>
            /// Initializes a new instance of the CompareRuleArgs class using the specified <see cref="FieldManager.IPropertyInfo" />, <see cref="Operator" /> and <see cref="RuleSeverity"/>.
            /// </summary>
            /// <param name="propertyInfo1">The primary <see cref="FieldManager.IPropertyInfo" /> that should be validated by this rule</param>
            /// <param name="propertyInfo2">The <see cref="FieldManager.IPropertyInfo" /> that should be compared with the primary property.</param>
            /// <param name="op">The <see cref="Operator" /> that should be used by this rule.</param>
            /// <param name="severity">The <see cref="RuleSeverity" /> that should be used by this rule in case of failure.</param>
            public CompareRuleArgs(FieldManager.IPropertyInfo propertyInfo1, FieldManager.IPropertyInfo propertyInfo2, Operator op, RuleSeverity severity) : base(propertyInfo1, severity)
            {
                this.PropertyInfo2 = propertyInfo2;
                Operator = op;
            }
        }

        /// <summary>
        /// Provides information about the 'ID Bar Code Type' type property that will be used to set the concrete
        /// algorythm which is then used to evaluate the validaty of the primary <see cref="FieldManager.IPropertyInfo" />.
        /// </summary>
        /// <seealso cref="CommonRules.EanWellFormed"/>
        public class EanRuleArgs : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets or sets the <see cref="FieldManager.IPropertyInfo" /> property which contains the reference to the concrete
            /// bar code type algorythm.
            /// </summary>
            /// <value>
            /// The <see cref="FieldManager.IPropertyInfo" /> which stores the ID of the bar code algorythm used to validate this
            /// rule.
            /// </value>
            public FieldManager.IPropertyInfo IDBarCodeTypePropertyInfo
            {
                // The referenced property must hold an int, because EanWellFormed unboxes its
                // value as int.
                get { return (FieldManager.IPropertyInfo) this["IDBarCodeTypePropertyInfo"]; }
                private set { this["IDBarCodeTypePropertyInfo"] = value; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.EanRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo">The primary <see cref="FieldManager.IPropertyInfo" /> that should be validated by this rule</param>
            /// <param name="idBarCodeTypePropertyInfo">The <see cref="FieldManager.IPropertyInfo" /> property that should be used for for the concrete bar code type determination.</param>
            public EanRuleArgs(FieldManager.IPropertyInfo propertyInfo, FieldManager.IPropertyInfo idBarCodeTypePropertyInfo) : base(propertyInfo)
            {
                IDBarCodeTypePropertyInfo = idBarCodeTypePropertyInfo;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.EanRuleArgs"/> class using the specified <see cref="FieldManager.IPropertyInfo" /> and <see cref="RuleSeverity"/>.
            /// </summary>
            /// <param name="propertyInfo">The primary <see cref="FieldManager.IPropertyInfo" /> that should be validated by this rule</param>
            /// <param name="idBarCodeTypePropertyInfo">The <see cref="FieldManager.IPropertyInfo" /> property that should be used for for the concrete bar code type determination.</param>
            /// <param name="severity">The <see cref="RuleSeverity" /> that should be used by this rule in case of failure.</param>
            public EanRuleArgs(FieldManager.IPropertyInfo propertyInfo, FieldManager.IPropertyInfo idBarCodeTypePropertyInfo, RuleSeverity severity) : base(propertyInfo, severity)
            {
                IDBarCodeTypePropertyInfo = idBarCodeTypePropertyInfo;
            }
        }

        /// <summary>
        /// Defines parts that would be considered by bank account validator.
        /// </summary>
        /// <seealso cref="CommonRules.BankAccountWellFormed"/>
        /// <seealso cref="CommonRules.BankAccountRuleArgs"/>
        [Flags]
        public enum BankAccountParts
        {
            /// <summary>
            /// First 1 - 6 digits of the bank account.
            /// </summary>
            Prefix = 1,
            /// <summary>
            /// Last 2 - 10 digits of the bank account.
            /// </summary>
            Number = 2,
            /// <summary>
            /// 4 digits of the bank code.
            /// </summary>
            Code = 4,
            /// <summary>
            /// Prefix-Number format.
            /// </summary>
            PrefixNumber = Prefix | Number,
            /// <summary>
            /// Prefix-Number/Code format.
            /// </summary>
            Full = Prefix | Number | Code,
        }

        /// <summary>
        /// Provides information about the bank account format being used by the bank account validator.
        /// </summary>
        /// <seealso cref="CommonRules.BankAccountWellFormed"/>
        /// <seealso cref="CommonRules.BankAccountParts"/>
        public class BankAccountRuleArgs : DecoratedRuleArgs
        {
            /// <summary>
            /// Gets the bank account format being specified.
            /// </summary>
            public BankAccountParts Parts
            {
                get { return (BankAccountParts) this["Parts"]; }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CommonRules.BankAccountRuleArgs"/> class.
            /// </summary>
            /// <param name="propertyInfo"><see cref="FieldManager.IPropertyInfo"/> of the associated property.</param>
            /// <param name="parts"><see cref="BankAccountParts"/> that represents the format of the bank account</param>
            public BankAccountRuleArgs(FieldManager.IPropertyInfo propertyInfo, BankAccountParts parts) : base(propertyInfo)
            {
                // BankAccountWellFormed reads "Parts" by this key, and only the five named
                // combinations have a pattern there.
                this["Parts"] = parts;
            }
        }

        /// <summary>
        /// Validates a string for a minimum length.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>
        /// If the validated property contains a string value and its length is shorter than the length provided by the rule
        /// arguments then the <see cref="RuleResult"/> is returned as failure.
        /// <see cref="StringMinLength"/> does not take into consideration null nor empty strings and therefore it performs validation only on
        /// strings that are not null nor empty.
        /// </remarks>
        public static RuleResult StringMinLength(object target, RuleArgs e)
        {
            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            int minLength = (int) args["MinLength"];
            string propValue = GetPropertyValue<string>(target, e.PropertyInfo);

            // Null and empty strings skip the check, so pair this rule with StringRequired when a
            // value is mandatory. Length counts UTF-16 code units. Example: "abc" with minimum 5
            // fails.
            if (!string.IsNullOrEmpty(propValue) && propValue.Length < minLength)
            {
                string format = (string) args["Format"];
                string minLengthValue;
                if (string.IsNullOrEmpty(format))
                {
                    minLengthValue = minLength.ToString();
                }
                else
                {
                    // The format goes straight to Int32.ToString, for example "N0".
                    minLengthValue = minLength.ToString(format);
                }
                return RuleResult.Failure(string.Format(Resources.StringMinLengthRule, RuleArgs.GetPropertyName(e), minLengthValue));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates a string for a maximum length.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>
        /// If the validated property contains a string value and its length is longer than the maximum length provided by the rule
        /// arguments data then the <see cref="RuleResult"/> is returned as failure.
        /// <see cref="StringMaxLength"/> does not take into consideration null nor empty strings therefore it performs validation only on
        /// strings that are not null nor empty.
        /// </remarks>
        public static RuleResult StringMaxLength(object target, RuleArgs e)
        {
            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            int maxLength = (int) args["MaxLength"];
            string propValue = GetPropertyValue<string>(target, e.PropertyInfo);

            // Null and empty strings skip the check. Length counts UTF-16 code units, so "abcdef"
            // with maximum 5 fails.
            if (!string.IsNullOrEmpty(propValue) && propValue.Length > maxLength)
            {
                string format = (string) args["Format"];
                string maxLengthValue;
                if (string.IsNullOrEmpty(format))
                {
                    maxLengthValue = maxLength.ToString();
                }
                else
                {
                    // The format goes straight to Int32.ToString, unlike the value rules, which
                    // wrap it in a composite format item.
                    maxLengthValue = maxLength.ToString(format);
                }
                return RuleResult.Failure(string.Format(Resources.StringMaxLengthRule, RuleArgs.GetPropertyName(e), maxLengthValue));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates that the string is not null, nor empty, nor whitespace character.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>
        /// This rule should be used with properties of a <see cref="String"/> type to make sure they are not empty.
        /// </remarks>
        public static RuleResult StringRequired(object target, RuleArgs e)
        {
            // Null, empty and whitespace-only strings all fail.
            if (string.IsNullOrWhiteSpace(GetPropertyValue<string>(target, e.PropertyInfo)))
            {
                return RuleResult.Failure(string.Format(Resources.ValueRequiredRule, RuleArgs.GetPropertyName(e)));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates that the property value is less than or equal to the maximum value defined by the rule arguments.
        /// </summary>
        /// <typeparam name="T">The type of the property value that implements the <see cref="IComparable"/> interface.</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>This rule should be used with any property that implements the <see cref="IComparable"/> interface.</remarks>
        public static RuleResult MaxValue<T>(object target, RuleArgs e) where T : IComparable
        {
            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            // CompareTo is called on the value itself, so for reference types T the property must
            // not be null here.
            T value = GetPropertyValue<T>(target, e.PropertyInfo);
            T maxValue = (T) args["MaxValue"];
            bool exclusive = (bool) args["Exclusive"];

            int compareToResult = value.CompareTo(maxValue);
            // CompareTo may return any positive number for "greater", so every positive result
            // fails. With exclusive set, equality fails too. Example with maximum 10: a value of
            // 10 passes inclusively and fails exclusively.
            if (compareToResult >= 1 || (exclusive && compareToResult == 0))
            {
                string format = (string) args["Format"];
                string maxValueString;
                if (string.IsNullOrEmpty(format))
                {
                    maxValueString = maxValue.ToString();
                }
                else
                {
                    // The inner Format builds a composite format item from the format string.
                    // Example: format "N2" becomes "{0:N2}", so 1234.5 renders as "1,234.50" under
                    // an en-US culture. A format containing braces would break this composite
                    // string.
                    maxValueString = string.Format(string.Format("{{0:{0}}}", format), maxValue);
                }
                return RuleResult.Failure(string.Format(exclusive ? Resources.MaxValueExclusiveRule : Resources.MaxValueRule, RuleArgs.GetPropertyName(e), maxValueString));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates that the nullable property value is less than or equal to the maximum value defined by the rule arguments.
        /// </summary>
        /// <typeparam name="T">The type of the underlying struct for the nullable property value.</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>This rule should be used with any nullable property value.</remarks>
        public static RuleResult NullableMaxValue<T>(object target, RuleArgs e) where T : struct, IComparable
        {
            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            T? value = GetPropertyValue<T?>(target, e.PropertyInfo);
            // The bound is unboxed as T. Arguments built as MaxValueRuleArgs<int> or
            // MaxValueRuleArgs<int?> with a value both work, because a boxed nullable that has a
            // value is a boxed T.
            T maxValue = (T) args["MaxValue"];
            bool exclusive = (bool) args["Exclusive"];

            // A missing value is not out of range; combine with NullableValueRequired to demand
            // one.
            if (!value.HasValue)
            {
                return RuleResult.Success;
            }

            int compareToResult = value.Value.CompareTo(maxValue);
            // Same test as MaxValue: above the maximum fails, and equality fails only when
            // exclusive.
            if (compareToResult >= 1 || (exclusive && compareToResult == 0))
            {
                string format = (string) args["Format"];
                string maxValueString;
                if (string.IsNullOrEmpty(format))
                {
                    maxValueString = maxValue.ToString();
                }
                else
                {
                    maxValueString = string.Format(string.Format("{{0:{0}}}", format), maxValue);
                }
                return RuleResult.Failure(string.Format(exclusive ? Resources.MaxValueExclusiveRule : Resources.MaxValueRule, RuleArgs.GetPropertyName(e), maxValueString));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates that the property value is greater than or equal to the minimum value defined by the rule arguments.
        /// </summary>
        /// <typeparam name="T">The type of the validated property value.</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>This rule should be used with any property that implements the <see cref="IComparable"/> interface.</remarks>
        public static RuleResult MinValue<T>(object target, RuleArgs e) where T : IComparable
        {
            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            T value = GetPropertyValue<T>(target, e.PropertyInfo);
            T minValue = (T) args["MinValue"];
            bool exclusive = (bool) args["Exclusive"];

            T emptyValue = Data.EmptyValues.Get<T>();

            // A value equal to the registered empty value for T counts as not entered and passes
            // without a range check. Example: with minimum 5 and an int empty value of 0, a 0
            // passes.
            if (value.Equals(emptyValue))
            {
                return RuleResult.Success;
            }

            int compareToResult = value.CompareTo(minValue);
            // Below the minimum fails; equality fails only when exclusive.
            if (compareToResult <= -1 || (exclusive && compareToResult == 0))
            {
                string format = (string) args["Format"];
                string minValueString;
                if (string.IsNullOrEmpty(format))
                {
                    minValueString = minValue.ToString();
                }
                else
                {
                    minValueString = string.Format(string.Format("{{0:{0}}}", format), minValue);
                }
                return RuleResult.Failure(string.Format(exclusive ? Resources.MinValueExclusiveRule : Resources.MinValueRule, RuleArgs.GetPropertyName(e), minValueString));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates that the nullable property value is greater than or equal to the minimum value defined by the rule arguments.
        /// </summary>
        /// <typeparam name="T">The type of the underlying struct for the nullable property value.</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>This rule should be used with any nullable property value.</remarks>
        public static RuleResult NullableMinValue<T>(object target, RuleArgs e) where T : struct, IComparable
        {
            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            T? value = GetPropertyValue<T?>(target, e.PropertyInfo);
            // As in NullableMaxValue, the bound is unboxed as T.
            T minValue = (T) args["MinValue"];
            bool exclusive = (bool) args["Exclusive"];

            // A missing value is not out of range; combine with NullableValueRequired to demand
            // one.
            if (!value.HasValue)
            {
                return RuleResult.Success;
            }

            int compareToResult = value.Value.CompareTo(minValue);
            if (compareToResult <= -1 || (exclusive && compareToResult == 0))
            {
                string format = (string) args["Format"];
                string minValueString;
                if (string.IsNullOrEmpty(format))
                {
                    minValueString = minValue.ToString();
                }
                else
                {
                    minValueString = string.Format(string.Format("{{0:{0}}}", format), minValue);
                }
                return RuleResult.Failure(string.Format(exclusive ? Resources.MinValueExclusiveRule : Resources.MinValueRule, RuleArgs.GetPropertyName(e), minValueString));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        /// <summary>
        /// Validates that the value of the propery matches the regular expression defined by the rule arguments.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult" /> indicating the success of the rule.</returns>
        /// <exception cref="System.InvalidCastException">When the rule arguments could not be interpreted as <see cref="RegExRuleArgs" />.</exception>
        /// <remarks>
        /// This rule should be used with any property holding a string value as it is intended to validate that the string
        /// value matches the given regular expression.
        /// Null or empty property values are handled according to <see cref="RegExRuleArgs.NullResult" />.
        /// </remarks>
        public static RuleResult RegExMatch(object target, RuleArgs e)
        {
            bool success = false;

            DecoratedRuleArgs args = (DecoratedRuleArgs) e;
            RegExRuleArgs.NullResultOptions nullOption = (RegExRuleArgs.NullResultOptions) args["NullOption"];
            Regex regex = (Regex) args["RegEx"];

            string value = GetPropertyValue<string>(target, e.PropertyInfo);

            if (value == null && nullOption == RegExRuleArgs.NullResultOptions.ConvertToEmptyString)
            {
                value = string.Empty;
            }

            if (string.IsNullOrEmpty(value) && nullOption != RegExRuleArgs.NullResultOptions.ConvertToEmptyString)
            {
                success = nullOption == RegExRuleArgs.NullResultOptions.ReturnTrue;
            }
            else
            {
                // IsMatch succeeds on a match anywhere in the text unless the pattern is anchored.
                // The built-in patterns all use ^ and $.
                success = regex.IsMatch(value);
            }

            if (!success)
            {
                return RuleResult.Failure(string.Format(Resources.RegExMatchRule, RuleArgs.GetPropertyName(e)));
            }
            return RuleResult.Success;
        }

        /// <summary>
        /// <BR></BR>Validates that the value of the property specified in <see cref="CompareRuleArgs" />, conforms to the
        /// validation value specified in the same arguments object using the specified comparison operator.
        /// </summary>
        /// <typeparam name="T">The type of the property value that implements the <see cref="IComparable" /> interface</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult" /> indicating the success of the rule.</returns>
        /// <exception cref="System.InvalidCastException">When the rule arguments could not be interpreted as <see cref="CompareRuleArgs" />.</exception>
        /// <remarks>This rule should be used with any property holding a value that implements the <see cref="IComparable" /> interface</remarks>
        public static RuleResult Compare<T>(object target, RuleArgs e) where T : struct, IComparable
        {
            CompareRuleArgs args = (CompareRuleArgs) e;
            FieldManager.IPropertyInfo first = args.PropertyInfo;
            FieldManager.IPropertyInfo second = args.PropertyInfo2;
            // Both properties must hold exactly T, because GetPropertyValue unboxes them.
            T firstValue = GetPropertyValue<T>(target, first);
            T secondValue = GetPropertyValue<T>(target, second);

            // Empty means whatever Data.EmptyValues reports for T. When either side equals it, the
            // comparison is skipped and the rule passes.
            T emptyValue = Data.EmptyValues.Get<T>();

            Operator op = args.Operator;

            // comparison doesn't make sense if either value is empty
            if (firstValue.Equals(emptyValue) || secondValue.Equals(emptyValue))
            {
                return RuleResult.Success;
            }

            int compareToResult = firstValue.CompareTo(secondValue);

            bool success = true;
            // An Operator value outside the four named members leaves success true, so the rule
            // passes.
            switch (op)
            {
                case Operator.LessThan:
                    success = compareToResult < 0;
                    break;
                case Operator.LessThanOrEqual:
                    success = compareToResult <= 0;
                    break;
                case Operator.GreaterThan:
                    success = compareToResult > 0;
                    break;
                case Operator.GreaterThanOrEqual:
                    success = compareToResult >= 0;
                    break;
            }

            if (!success)
            {
                return RuleResult.Failure(GetCompareMessage(first, second, op));
            }
            return RuleResult.Success;
        }

        /// <summary>
        /// <BR></BR>Validates that the value of the nullable property specified in <see cref="CompareRuleArgs" />, conforms to the
        /// validation value specified in the same arguments object using the specified comparison operator.
        /// </summary>
        /// <typeparam name="T">The underlying struct of the nullable property value that implements the <see cref="IComparable" /> interface</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult" /> indicating the success of the rule.</returns>
        /// <exception cref="System.InvalidCastException">When the rule arguments could not be interpreted as <see cref="CompareRuleArgs" />.</exception>
        /// <remarks>This rule should be used with any nullable property value that holds the value which implements the <see cref="IComparable" /> interface</remarks>
        public static RuleResult NullableCompare<T>(object target, RuleArgs e) where T : struct, IComparable
        {
            CompareRuleArgs args = (CompareRuleArgs) e;
            FieldManager.IPropertyInfo first = args.PropertyInfo;
            FieldManager.IPropertyInfo second = args.PropertyInfo2;
            T? firstValue = GetPropertyValue<T?>(target, first);
            T? secondValue = GetPropertyValue<T?>(target, second);
            Operator op = args.Operator;

            // If either side is null the rule passes; required checks belong to
            // NullableValueRequired.
            if (!firstValue.HasValue || !secondValue.HasValue)
            {
                return RuleResult.Success;
            }

            int compareToResult = firstValue.Value.CompareTo(secondValue.Value);

            bool success = true;
            // Same mapping as Compare: the primary value is on the left of the operator.
            switch (op)
            {
                case Operator.LessThan:
                    success = compareToResult < 0;
                    break;
                case Operator.LessThanOrEqual:
                    success = compareToResult <= 0;
                    break;
                case Operator.GreaterThan:
                    success = compareToResult > 0;
                    break;
                case Operator.GreaterThanOrEqual:
                    success = compareToResult >= 0;
                    break;
            }

            if (!success)
            {
                return RuleResult.Failure(GetCompareMessage(first, second, op));
            }
            return RuleResult.Success;
        }

        private static string GetCompareMessage(FieldManager.IPropertyInfo propertyInfo1, FieldManager.IPropertyInfo propertyInfo2, Operator op)
        {
            // The friendly name falls back to the property name when it is null or empty.
            string friendlyName1 = string.IsNullOrEmpty(propertyInfo1.FriendlyName) ? propertyInfo1.Name : propertyInfo1.FriendlyName;
            string friendlyName2 = string.IsNullOrEmpty(propertyInfo2.FriendlyName) ? propertyInfo2.Name : propertyInfo2.FriendlyName;

            string operation = string.Empty;
            switch (op)
            {
                case Operator.LessThan:
                    operation = Resources.ValueFromLtValueToRule;
                    break;
                case Operator.LessThanOrEqual:
                    operation = Resources.ValueFromLteValueToRule;
                    break;
                case Operator.GreaterThan:
                    operation = Resources.ValueFromGtValueToRule;
                    break;
                case Operator.GreaterThanOrEqual:
                    operation = Resources.ValueFromGteValueToRule;
                    break;
            }

            // The resource receives the primary property as {0} and the compared property as {1}.
            return string.Format(operation, friendlyName1, friendlyName2);
        }

        /// <summary>
        /// Validates that the value of the property is a well-formed Uri.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>
        /// This rule should be used with any property holding a string value as it is intended to validate that the string
        /// value is well-formed Uri.
        /// </remarks>
        public static RuleResult UriWellFormed(object target, RuleArgs e)
        {
            string propertyValue = GetPropertyValue<string>(target, e.PropertyInfo);

            if (!string.IsNullOrEmpty(propertyValue) && !Uri.IsWellFormedUriString(propertyValue, UriKind.Absolute))
            {
                return RuleResult.Failure(string.Format(Resources.UriWellFormedRule, RuleArgs.GetPropertyName(e)));
            }
            return RuleResult.Success;
        }

        /// <summary>
        /// Validation hook for properties holding a Fulltext object. It currently always succeeds.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        public static RuleResult FulltextWellFormed(object target, RuleArgs e)
        {
            return RuleResult.Success;
        }

        /// <summary>
        /// Validates that the value of the property is not an empty value.
        /// </summary>
        /// <typeparam name="T">The type of <see cref="FieldManager.IPropertyInfo" /> being validated.</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>
        /// The empty value is determined through <see cref="Data.EmptyValues.Get{T}"/>. If the property value equals to that value
        /// then the rule fails. String values fail when they are null, empty or whitespace only.
        /// Note that the <see cref="Data.EmptyValues.Get{T}"/> rely on registered analyzers which by default cares for number types like int, long, double, etc.,
        /// Guid and String types (note that JalreZa does not use quarantees sticked to composite types, therefore ensure that
        /// the <see cref="ValueRequired{T}"/> rule is associated with a property not being of a composite type unless you register
        /// a custom analyzer defining an empty value for the composite type (check out the <see cref="Data.EmptyValues.RegisterAnalyzer{U}"/>
        /// method).
        /// This rule is suitable for properties which cannot be null (for nullable type use <see cref="NullableValueRequired{T}"/> instead)
        /// and that should not contain property type's default value prior to be stored.
        /// </remarks>
        public static RuleResult ValueRequired<T>(object target, RuleArgs e) where T : IComparable
        {
            T propertyValue = GetPropertyValue<T>(target, e.PropertyInfo);
            T emptyValue = Data.EmptyValues.Get<T>();
            bool emptyBool = false;
            // Strings are tested for whitespace rather than for equality with the registered empty
            // value, so "   " fails. A value type boxes to a non-string here and takes the
            // equality branch.
            string str = propertyValue as string;
            if (str != null)
            {
                emptyBool = string.IsNullOrWhiteSpace(str);
            }
            else
            {
                // What counts as empty for non-string T depends on the analyzers registered with
                // Data.EmptyValues; a null value is always empty.
                emptyBool = propertyValue == null || propertyValue.Equals(emptyValue);
            }
            if (emptyBool)
            {
                return RuleResult.Failure(string.Format(Resources.ValueRequiredRule, RuleArgs.GetPropertyName(e)));
            }
            return RuleResult.Success;
        }

        /// <summary>
        /// Validates that the value of the nullable property is not null.
        /// </summary>
        /// <typeparam name="T">The underlying struct for the nullable property value.</typeparam>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <remarks>
        /// This rule should be used with any nullable property value defining a struct as its underlying type.
        /// Use the <see cref="ValueRequired{T}"/> rule when you need to verify that the property value type
        /// does not contain its default value.
        /// </remarks>
        public static RuleResult NullableValueRequired<T>(object target, RuleArgs e) where T : struct
        {
            T? propertyValue = GetPropertyValue<T?>(target, e.PropertyInfo);
            // Only null fails; a default value such as 0 passes.
            if (!propertyValue.HasValue)
            {
                return RuleResult.Failure(string.Format(Resources.ValueRequiredRule, RuleArgs.GetPropertyName(e)));
            }
            return RuleResult.Success;
        }

        /// <summary>
        /// Validates that the property value is a well-formed EAN or Code39 string depending on the algorythm the <see cref="CommonRules.EanRuleArgs.IDBarCodeTypePropertyInfo" />
        /// holds.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <exception cref="System.InvalidCastException">When the rule arguments could not be interpreted as <see cref="EanRuleArgs" />.</exception>
        /// <remarks>
        /// This rule should be used with any property holding a string value as it is intended to validate that the string
        /// holds a well-formed EAN-8, EAN-10, EAN-12, EAN-13, EAN-14, or Code39 number. The algorythm to be used is selected
        /// based on the value the <see cref="CommonRules.EanRuleArgs.IDBarCodeTypePropertyInfo" /> property of the rule contains;
        /// any value other than Code39 is validated as EAN.
        /// By default <see cref="EanWellFormed"/> won't fail on empty values.
        /// </remarks>
        public static RuleResult EanWellFormed(object target, RuleArgs e)
        {
            EanRuleArgs args = (EanRuleArgs) e;
            string propertyValue = GetPropertyValue<string>(target, e.PropertyInfo);
            // The bar code type property must hold a boxed int, because it is unboxed as int.
            int iDBarCodeType = GetPropertyValue<int>(target, args.IDBarCodeTypePropertyInfo);
            bool success = true;
            string failureMessage = string.Empty;
            // Only 2 selects Code39. Type 1, 0 and every other number share the EAN branch through
            // the stacked default label.
            switch (iDBarCodeType)
            {
                // 1D Code type (Ean)
                case 1:
                default:
                    // Each accepted length must also carry a correct check digit in its last
                    // position.
                    success = EanWellFormed(propertyValue, new[] {8, 10, 12, 13, 14});
                    if (!success)
                    {
                        failureMessage = string.Format(Resources.EanWellFormedRule, RuleArgs.GetPropertyName(e));
                    }
                    break;
                // 1D Code type (code39)
                case 2:
                    success = Code39WellFormed(propertyValue);
                    if (!success)
                    {
                        failureMessage = string.Format(Resources.Code39WellFormedRule, RuleArgs.GetPropertyName(e));
                    }
                    break;
            }

            if (!success)
            {
                return RuleResult.Failure(failureMessage);
            }
            else
            {
                return RuleResult.Success;
            }
        }

        private static bool EanWellFormed(string ean, int[] lengths)
        {
            // Null and empty codes pass, as the public rule documents.
            if (string.IsNullOrEmpty(ean))
            {
                return true;
            }
            // Text over 18 characters is rejected before the regex runs. Lengths 15 to 18 still
            // reach the regex but fail the length list below.
            if (ean.Length > 18)
            {
                return false;
            }
            Regex regex = new Regex(@"^(?<digit>\d)+$", RegexOptions.Compiled);
            var match = regex.Match(ean);
            if (match.Success)
            {
                Group digits = match.Groups["digit"];
                // Each repetition of the named group is kept as its own capture, and the pattern
                // is anchored, so this count equals the number of digits in the text.
                int count = digits.Captures.Count;
                // Only the lengths passed in are accepted. The public rule passes 8, 10, 12, 13
                // and 14.
                if (!lengths.Contains(count))
                {
                    return false;
                }
                // An all-zero code sums to 0 and would pass the modulo test, so it is rejected
                // before the checksum.
                if (ean.Count(i => i == '0') == ean.Length)
                {
                    return false;
                }
                int[] digitValues = new int[count];
                for (int i = 0; i < count; i++)
                {
                    digitValues[i] = int.Parse(digits.Captures[i].Value);
                }
                int checkSum = 0;
                // The check runs from the right. The last digit, which is the check digit, counts
                // once, the digit before it three times, and so on alternately. The total must be
                // a multiple of 10. Example "00000017": 7*1 + 1*3 = 10, so it passes, while
                // "00000018" gives 11 and fails.
                for (int i = count - 1; i >= 0; i -= 2)
                {
                    checkSum += digitValues[i];
                }
                for (int i = count - 2; i >= 0; i -= 2)
                {
                    checkSum += 3 * digitValues[i];
                }
                return checkSum % 10 == 0;
            }
            return false;
        }

        private static bool Code39WellFormed(string code)
        {
            // Null and empty codes pass here, so EanWellFormed never fails on a missing value.
            if (string.IsNullOrEmpty(code))
            {
                return true;
            }
            if (code.Length > 18)
            {
                return false;
            }
            // Zeros are in the allowed alphabet, so an all-zero code is rejected separately before
            // the pattern test.
            if (code.Count(i => i == '0') == code.Length)
            {
                return false;
            }
            // No Code39 check character is verified. The text only has to use capitals, digits,
            // space and - . $ / + % *, so lowercase letters fail.
            Regex regex = new Regex(@"^[A-Z0-9\-.$/\+%\* ]*$", RegexOptions.Compiled);
            var match = regex.Match(code);
            return match.Success;
        }

        /// <summary>
        /// Validates that the property value does not exceed the bank account format specified in <see cref="BankAccountParts" /> and that the check sum of the
        /// bank account is valid.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        /// <exception cref="System.InvalidCastException">When the rule arguments could not be interpreted as <see cref="BankAccountRuleArgs" />.</exception>
        /// <remarks>The method assumes clasic bank account format (https://en.wikipedia.org/wiki/Bank_account_number#CSV).</remarks>
        public static RuleResult BankAccountWellFormed(object target, RuleArgs e)
        {
            BankAccountParts parts = (BankAccountParts) ((DecoratedRuleArgs) e)["Parts"];
            string propertyValue = GetPropertyValue<string>(target, e.PropertyInfo);
            bool success = true;
            // Null and empty values pass; pair this rule with StringRequired when the account is
            // mandatory.
            if (!string.IsNullOrEmpty(propertyValue))
            {
                string expressionString = null;
                switch (parts)
                {
                    case BankAccountParts.Prefix:
                        expressionString = @"^(?<prefix>\d{1,6})$";
                        break;
                    case BankAccountParts.Number:
                        expressionString = @"^(?<number>\d{2,10})$";
                        break;
                    case BankAccountParts.Code:
                        expressionString = @"^(?<code>\d{4})$";
                        break;
                    case BankAccountParts.PrefixNumber:
                        expressionString = @"^(?:(?<prefix>\d{1,6})-)?(?<number>\d{2,10})$";
                        break;
                    case BankAccountParts.Full:
                        expressionString = @"^(?:(?<prefix>\d{1,6})-)?(?<number>\d{2,10})/(?<code>\d{4})$";
                        break;
                }
                // Parts must be one of the five named BankAccountParts values. Any other
                // combination, such as Number | Code, leaves the pattern null, and the Regex
                // constructor throws on a null pattern.
                Regex bankAccountRegEx = new Regex(expressionString);
                var match = bankAccountRegEx.Match(propertyValue);
                if (match.Success)
                {
                    // For Prefix alone the prefix group is mandatory in the pattern. For
                    // PrefixNumber and Full it is optional, so "19/0100" has no prefix group,
                    // success stays true, and only the number is checked.
                    if (parts.HasFlag(BankAccountParts.Prefix))
                    {
                        if (parts == BankAccountParts.Prefix)
                        {
                            // When the prefix group matched, the checksum below overwrites this
                            // value. This line decides the outcome only when the group did not
                            // match.
                            success = match.Groups["prefix"].Success;
                        }
                        if (match.Groups["prefix"].Success)
                        {
                            success = BankAccountPartWellFormed(match.Groups["prefix"].Value, new[] {10, 5, 8, 4, 2, 1});
                        }
                    }
                    // Each later part is checked only while success is still true, so a failed
                    // prefix is never overwritten by a passing number.
                    if (success && (parts.HasFlag(BankAccountParts.Number)))
                    {
                        success = match.Groups["number"].Success && BankAccountPartWellFormed(match.Groups["number"].Value, new[] {6, 3, 7, 9, 10, 5, 8, 4, 2, 1});
                    }
                    if (success && (parts.HasFlag(BankAccountParts.Code)))
                    {
                        // The bank code is checked only for its four digits; no checksum is
                        // applied to it.
                        success = match.Groups["code"].Success;
                    }
                }
                else
                {
                    success = false;
                }
            }

            if (!success)
            {
                // A failure reuses the generic pattern-mismatch message, so it does not say which
                // part failed.
                return RuleResult.Failure(string.Format(Resources.RegExMatchRule, RuleArgs.GetPropertyName(e)));
            }
            else
            {
                return RuleResult.Success;
            }
        }

        private static bool BankAccountPartWellFormed(string part, int[] weights)
        {
            // Weights line up from the right. Skip drops the leading weights so the last digit
            // always meets the last weight, 1, and Zip stops at the shorter sequence. The part
            // passes when the weighted sum is a multiple of 11. Example: prefix "19" with weights
            // 10,5,8,4,2,1 uses only 2 and 1, giving 2*1 + 1*9 = 11, and 11 % 11 is 0. Leading
            // zeros add nothing, so "000019" scores the same as "19". The calling regexes cap the
            // prefix at 6 and the number at 10 digits, which match the two weight array lengths.
            return (from values in weights.Skip(weights.Length - part.Length).Zip(part, (w, c) => w*(int) char.GetNumericValue(c))
                select values).Sum()%11 == 0;
        }

        /// <summary>
        /// Validates that the property value contains only valid XML characters.
        /// </summary>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        public static RuleResult ValidXmlCharacters(object target, RuleArgs e)
        {
            string propertyValue = GetPropertyValue<string>(target, e.PropertyInfo);

            if (!string.IsNullOrEmpty(propertyValue))
            {
                for (int i = 0; i < propertyValue.Length; i++)
                {
                    char ch = propertyValue[i];
                    // XmlConvert.IsXmlChar tests one UTF-16 code unit at a time, so both halves of
                    // a surrogate pair are let through here.
                    if (!XmlConvert.IsXmlChar(ch) && !char.IsSurrogatePair(propertyValue, i) && !(i > 0 && char.IsSurrogatePair(propertyValue, i - 1)))
                    {
                        // The loop stops at the first invalid character.
                        int lastIndex = i;
                        int row = 1;
                        int col = lastIndex + 1;   // positions are one-based
                        if (lastIndex > 0)
                        {
                            // Rows are counted by CRLF pairs only; a lone "\n" does not start a
                            // new row. Example: in "ab\r\nc" followed by an invalid character at
                            // index 5, one CRLF is found at 2. That gives row 2 and column 5 - 2 -
                            // 1 = 2, counting from one.
                            int lastIndexCR = propertyValue.IndexOf("\r\n", 0, lastIndex);
                            int currentIndexCR = lastIndexCR;
                            while (currentIndexCR >= 0)
                            {
                                ++row;
                                lastIndexCR = currentIndexCR;
                                // The count keeps each search inside the text before the invalid
                                // character. Any CRLF found ends before lastIndex, so the count is
                                // never negative.
                                currentIndexCR = propertyValue.IndexOf("\r\n", currentIndexCR + 2, lastIndex - currentIndexCR - 2);
                            }
                            if (lastIndexCR >= 0)
                            {
                                col = lastIndex - lastIndexCR - 1;
                            }
                        }
                        return RuleResult.Failure(string.Format(Resources.ValidXmlCharactersRule, RuleArgs.GetPropertyName(e), row, col));
                    }
                }
            }

            return RuleResult.Success;
        }

        /// <summary>
        /// Validates that the property value contains only non-Unicode characters.
        /// </summary>
        /// <remarks>It is actually checking whether it is convertible to WE8MSWIN1250 charset - despite of its name.</remarks>
        /// <param name="target">The business object being validated.</param>
        /// <param name="e">Provides additional information about the executing rule.</param>
        /// <returns>A <see cref="RuleResult"/> indicating the success of the rule.</returns>
        public static RuleResult NonUnicodeCharacters(object target, RuleArgs e)
        {
            string propertyValue = GetPropertyValue<string>(target, e.PropertyInfo);
            if (!string.IsNullOrEmpty(propertyValue))
            {
                try
                {
                    var utf8 = Encoding.UTF8;
                    // The exception fallback makes any character without a mapping in code page
                    // 1250 throw EncoderFallbackException, and that exception is the failure
                    // signal. On .NET Core based runtimes, code page 1250 must be registered
                    // through an encoding provider before this runs, or GetEncoding throws an
                    // exception that is not caught here.
                    var we8mswin1250 = Encoding.GetEncoding(1250, new EncoderExceptionFallback(), new DecoderExceptionFallback());

                    // This would raise the exception - see https://msdn.microsoft.com/en-us/library/system.text.encoderexceptionfallback(v=vs.110).aspx
                    Encoding.Convert(utf8, we8mswin1250, utf8.GetBytes(propertyValue));
                }
                catch (EncoderFallbackException ex)
                {
                    // The exception's Index is read as a character position in propertyValue and
                    // turned into a row and column. The row and column are computed the same way
                    // as in ValidXmlCharacters.
                    int lastIndex = ex.Index;
                    int row = 1;
                    int col = lastIndex + 1;  // positions are one-based
                    if (lastIndex > 0)
                    {
                        // Only CRLF pairs before the failing character count as row breaks. The
                        // column is measured from the character after the last such pair.
                        int lastIndexCR = propertyValue.IndexOf("\r\n", 0, lastIndex);
                        int currentIndexCR = lastIndexCR;
                        while (currentIndexCR >= 0)
                        {
                            ++row;
                            lastIndexCR = currentIndexCR;
                            currentIndexCR = propertyValue.IndexOf("\r\n", currentIndexCR + 2, lastIndex - currentIndexCR - 2);
                        }
                        if (lastIndexCR >= 0)
                        {
                            col = lastIndex - lastIndexCR - 1;
                        }
                    }
                    return RuleResult.Failure(string.Format(Resources.NonUnicodeCharactersRule, RuleArgs.GetPropertyName(e), row, col));
                }
            }

            return RuleResult.Success;
        }

        private static T GetPropertyValue<T>(object target, FieldManager.IPropertyInfo propertyInfo)
        {
            // Every rule here requires the target to implement IManagedProperties; any other
            // object throws InvalidCastException.
            var business = (IManagedProperties) target;
            // The (T) cast is an unboxing cast for value types, so the stored value must be
            // exactly T. An int property read as long throws InvalidCastException, and a null read
            // as a non-nullable struct throws NullReferenceException. Reading it as T? yields null
            // for a missing value, and a boxed T unboxes to T?.
            return (T) business.ReadProperty(propertyInfo);
        }
    }
}
