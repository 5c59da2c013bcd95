/*
 * Turns a filtering criteria object into a LINQ expression predicate over dial entries. It
 * recurses through nested operands, so the resulting tree can be compiled or handed to a query
 * provider.
 */
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;

namespace JalreZa.Tools
{
	/// <summary>
	/// http://msdn.microsoft.com/en-us/library/system.linq.expressions.expression.lambda.aspx
	/// </summary>
	public static class DialFilteringCriteriaExtensions
	{
		public static Expression<Func<IDialEntry, bool>> ToExpression(this DialFilteringCriteria dialFilteringCriteria)
		{
			return Create(dialFilteringCriteria);
		}

		private static Expression<Func<IDialEntry, bool>> Create(DialFilteringCriteria filteringCriteria)
		{
			switch (filteringCriteria.CriteriaType)
			{
				case CriteriaType.And:
					BinaryCriteria binaryCriteria = (BinaryCriteria)filteringCriteria;
					// Seeds with a constant true, so an And with no operands matches every entry.
					// Each operand is invoked on the same parameter and joined with AndAlso:
					// operands A and B give true && A(e) && B(e).
					Expression<Func<IDialEntry, bool>> andExpression = dialEntry => true;
					foreach (DialFilteringCriteria operand in binaryCriteria.Operands)
					{
						InvocationExpression right = Expression.Invoke(Create(operand), andExpression.Parameters);
						andExpression = Expression.Lambda<Func<IDialEntry, bool>>(Expression.AndAlso(andExpression.Body, right), andExpression.Parameters);
					}
					return andExpression;
				case CriteriaType.Like:
					LikeCriteria likeCriteria = (LikeCriteria)filteringCriteria;
					// This is an ordinal, case-sensitive substring test; a null property value
					// throws when the predicate runs.
					return dialEntry => ((string)dialEntry.GetPropertyValue(likeCriteria.PropertyName)).Contains(likeCriteria.Pattern);
				case CriteriaType.Contains:
					ContainsCriteria containsCriteria = (ContainsCriteria)filteringCriteria;
					// Copies the collection to an array on each evaluation and compares with
					// Equals. With {1, 2, 3}, a boxed int 2 matches but a long 2 does not.
					return dialEntry => ((IEnumerable)containsCriteria.PropertyValue).Cast<object>().ToArray().Contains(dialEntry.GetPropertyValue(containsCriteria.PropertyName));
				default:
					throw new InvalidOperationException();
			}
		}
	}
}
