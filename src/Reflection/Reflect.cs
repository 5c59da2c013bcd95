using System;
using System.Linq.Expressions;
using System.Reflection;

namespace JalreZa.Reflection
{
    /// <summary>
    /// Resolves the property a lambda expression selects, so properties can be named in a
    /// strongly typed way.
    /// </summary>
    public static class Reflect<T>
    {
        /// <summary>
        /// Returns the property selected by the lambda. The conversion to object the compiler adds
        /// for value-type properties, as in p => p.ID, is looked through.
        /// </summary>
        public static PropertyInfo GetProperty<P>(Expression<Func<T, P>> propertyLambdaExpression)
        {
            var body = propertyLambdaExpression.Body;
            if (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                body = unary.Operand;

            return (body as MemberExpression)?.Member as PropertyInfo
                ?? throw new ArgumentException("The expression does not select a property.", nameof(propertyLambdaExpression));
        }
    }
}
