 /*
  * Loads one property asynchronously, then calls back with itself and the data portal result.
  */
 using JalreZa.Transport.Client;
 using JalreZa.Business.FieldManager;
 using System;

 namespace JalreZa.Business.LoadManager
 {
  internal interface IAsyncLoader
  {
   IPropertyInfo Property { get; }
   void Load(Action<IAsyncLoader, IDataPortalResult> callback);
  }
 }
