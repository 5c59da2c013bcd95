using System;
using System.Diagnostics.CodeAnalysis;

namespace JalreZa
{
	/// <summary>
	/// Provides data for generic result-bearing events.
	/// </summary>
	/// <typeparam name="T">Event data type.</typeparam>
	[SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
	public sealed class ResultEventArgs<T> : EventArgs
	{
		#region Properties

		/// <summary>
		/// Gets event data of type using the <see cref="ResultEventArgs&lt;T&gt;"/> class.
		/// </summary>
		public T Result { get; private set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Result is set only here. The private setter keeps it fixed for code outside the class.
		/// </summary>
		public ResultEventArgs(T result)
		{
			this.Result = result;
		}

		#endregion
	}
}
