/*
 * Create, Fetch and Delete work from a type plus criteria, Execute from an object plus criteria,
 * and Update from the object alone. Every call takes a context and returns a DataPortalResult.
 */
using System;

namespace JalreZa.Transport.Server
{
    public interface IDataPortalServer
    {
        DataPortalResult Create(Type objectType, object criteria,
            DataPortalContext context);

        DataPortalResult Fetch(Type objectType, object criteria,
            DataPortalContext context);

        DataPortalResult Execute(object obj, object criteria,
            DataPortalContext context);

        DataPortalResult Update(object obj, DataPortalContext context);

        DataPortalResult Delete(Type objectType, object criteria,
            DataPortalContext context);
    }
}
