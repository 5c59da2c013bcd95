using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization.Formatters;
using JalreZa.Business;
using JalreZa.Transport;
using JalreZa.Transport.Server;

namespace JalreZa
{
	/// <summary>
	/// Implements a custom object that performs imperative-style execution on the server.
	/// </summary>
	[Serializable]
	public abstract class CommandBase<T> : ManagedObjectBase<T>, ICommandObject, IDataPortalTarget
		where T : CommandBase<T>
	{
		#region Constructor

		/// <summary>
		/// Create a new instance of this object.
		/// </summary>
		protected CommandBase()
		{ /* Required by MobileFormatter */ }

		/// <summary>
		/// Create a new instance of this object.
		/// </summary>
		/// <param name="info">Object data.</param>
		/// <param name="context">Serialization context.</param>
		protected CommandBase(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		: base(info, context)
		{ /* Required by MobileFormatter */ }

		#endregion // Constructor

		#region ICommandObject Members

		/// <summary>
		/// Defaults to the runtime type's simple name without its namespace, so two commands with
		/// the same class name in different namespaces get the same code unless one overrides this.
		/// </summary>
		public virtual string GetCode()
		{
			return this.GetType().Name;
		}

		#endregion

		#region IDataPortalTarget Members

		/// <summary>
		/// Override this method to allow your object
		/// to be invoked by the DataPortal.
		/// </summary>
		protected virtual void DataPortalExecute()
		{
			// The default throws, so every command that should run through the data portal must
			// override this.
			throw new NotSupportedException(Properties.Resources.ExecuteNotSupportedException);
		}

		/// <summary>
		/// Called by the data portal during all data access calls.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected virtual void OnDataPortalInvoke(DataPortalEventArgs e)
		{ /* can be overridden by subclasses */ }

		/// <summary>
		/// Called by the data portal after all data access calls.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected virtual void OnDataPortalInvokeComplete(DataPortalEventArgs e)
		{ /* can be overridden by subclasses */ }

		/// <summary>
		/// Called by the data portal if an error occurs during data access calls.
		/// </summary>
		/// <param name="e">The event arguments.</param>
		/// <param name="ex">The exception.</param>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected virtual void OnDataPortalException(DataPortalEventArgs e, Exception ex)
		{ /* can be overridden by subclasses */ }

		/// <summary>
		/// A command supports only Execute, so create, fetch, update and delete through the portal
		/// always throw.
		/// </summary>
		void IDataPortalTarget.Create(object criteria)
		{
			throw new NotSupportedException(Properties.Resources.CreateNotSupportedException);
		}

		void IDataPortalTarget.Fetch(object criteria)
		{
			throw new NotSupportedException(Properties.Resources.FetchNotSupportedException);
		}

		void IDataPortalTarget.Update()
		{
			throw new NotSupportedException(Properties.Resources.UpdateNotSupportedException);
		}

		void IDataPortalTarget.Delete(object criteria)
		{
			throw new NotSupportedException(Properties.Resources.DeleteNotSupportedException);
		}

		/// <summary>
		/// Uses the same message as Delete.
		/// </summary>
		void IDataPortalTarget.DeleteSelf()
		{
			throw new NotSupportedException(Properties.Resources.DeleteNotSupportedException);
		}

		void IDataPortalTarget.Execute(object criteria)
		{
			// The criteria argument is ignored, so a command's input has to travel in its own
			// state.
			this.DataPortalExecute();
		}

		/// <summary>
		/// These explicit members forward to protected virtual hooks, so subclasses can react
		/// without the hooks being public.
		/// </summary>
		void IDataPortalTarget.OnInvoke(DataPortalEventArgs e)
		{
			OnDataPortalInvoke(e);
		}

		void IDataPortalTarget.OnInvokeComplete(DataPortalEventArgs e)
		{
			OnDataPortalInvokeComplete(e);
		}

		void IDataPortalTarget.OnException(DataPortalEventArgs e, Exception ex)
		{
			OnDataPortalException(e, ex);
		}

		#endregion
	}
}
