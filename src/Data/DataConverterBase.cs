/*
 * Base for typed two-way converters, where a subclass supplies the two conversions. The
 * IDataConverter members cast the boxed value to TSource or TTarget and delegate to them, so a
 * value of the wrong runtime type throws InvalidCastException.
 */
using System;

namespace JalreZa.Data
{
    public abstract class DataConverterBase<TConverter, TSource, TTarget> : IDataConverter
        where TConverter : DataConverterBase<TConverter, TSource, TTarget>, new()
    {
        private static TConverter _instance;
        /// <summary>
        /// Each closed subclass gets its own static instance, created on first access through the
        /// new() constraint.
        /// </summary>
        public static TConverter Instance => _instance ??= new TConverter();

        public Type SourceType { get; private set; } = typeof(TSource);
        public Type TargetType { get; private set; } = typeof(TTarget);

        public abstract TTarget ConvertSource(TSource source);
        public abstract TSource ConvertTarget(TTarget target);

        object IDataConverter.ConvertSource(object value) => ConvertSource((TSource)value);
        object IDataConverter.ConvertTarget(object value) => ConvertTarget((TTarget)value);
    }
}
