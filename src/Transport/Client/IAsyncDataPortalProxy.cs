 /*
  * Adds Task-based versions of the five data portal operations to a proxy. The proxy already
  * carries the synchronous versions through IDataPortalProxy and IDataPortalServer, so an
  * implementation supplies both forms with matching parameters.
  */
 using JalreZa.Transport.Server;
 using System;
 using System.Threading.Tasks;

 namespace JalreZa.Transport.Client
 {
  public interface IAsyncDataPortalProxy : IDataPortalProxy
  {
   Task<Server.DataPortalResult> CreateAsync(Type objectType, object criteria, 
    DataPortalContext context);
   Task<Server.DataPortalResult> FetchAsync(Type objectType, object criteria, 
    DataPortalContext context);
   Task<Server.DataPortalResult> ExecuteAsync(object obj, object criteria,
    DataPortalContext context);
   Task<Server.DataPortalResult> UpdateAsync(object obj, DataPortalContext context);
   Task<Server.DataPortalResult> DeleteAsync(Type objectType, object criteria, 
    DataPortalContext context);
  }
 }
