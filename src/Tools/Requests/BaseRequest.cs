using System;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.Transport;
using JalreZa.Transport.Server;

namespace JalreZa.Tools.Requests;

/// <summary>
/// Provides a base class for requests whose data is fetched through the data portal.
/// </summary>
/// <remarks>
/// Can only be created on derived classes.
/// </remarks>
/// <typeparam name="T"> Type of the business class to be queried. </typeparam>
/// <typeparam name="C"> Type of the criteria used to fetch the data. </typeparam>
[Serializable]
internal abstract class BaseRequest<T, C> : MobileObject, IDataPortalTarget where T : BaseRequest<T, C> where C : CriteriaBase<C>
{

    #region constructors, serialization

    /// <summary>
    /// Creates a new instance of the class.
    /// </summary>
    protected BaseRequest() : base()
    {
        // prevent direct creation
    }

    /// <summary>
    /// Initializes a new instance of the business class.
    /// </summary>
    /// <param name="info">The <see cref="SerializationInfo" /> used to retrieve business object's data.</param>
    /// <param name="context">The <see cref="StreamingContext" /> that indicates the source of the serialization stream.</param>
    protected BaseRequest(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        // do nothing
    }

    #endregion

    #region data access

    /// <summary>
    /// Allows to fetch business object data from the underlying data store using the criteria object provided.
    /// </summary>
    protected abstract void Fetch(C criteria);
    #endregion

    #region IDataPortalTarget

    /// <summary>
    /// Only Fetch is supported; the other data portal operations do nothing on purpose for these
    /// fetch-only requests.
    /// </summary>
    void IDataPortalTarget.Create(object criteria)
    {
        // do nothing
    }

    void IDataPortalTarget.Delete(object criteria)
    {
        // do nothing
    }

    void IDataPortalTarget.DeleteSelf()
    {
        // do nothing
    }

    void IDataPortalTarget.Execute(object criteria)
    {
        // do nothing
    }

    void IDataPortalTarget.Fetch(object criteria)
    {
        // The cast throws InvalidCastException if the data portal passes criteria of another type.
        Fetch((C)criteria);
    }

    void IDataPortalTarget.OnException(DataPortalEventArgs e, Exception ex)
    {
        // do nothing
    }

    void IDataPortalTarget.OnInvoke(DataPortalEventArgs e)
    {
        // do nothing
    }

    void IDataPortalTarget.OnInvokeComplete(DataPortalEventArgs e)
    {
        // do nothing
    }

    void IDataPortalTarget.Update()
    {
        // do nothing
    }

    #endregion

}
