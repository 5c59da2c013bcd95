 /*
  * Operations a target object performs for the data portal, with OnInvoke, OnInvokeComplete and
  * OnException hooks that take DataPortalEventArgs.
  */
 using System;

 namespace JalreZa.Transport.Server
 {
  internal interface IDataPortalTarget
  {
   void Create(object criteria);
   void Fetch(object criteria);
   void Update();
   void Delete(object criteria);
   void DeleteSelf();
   void Execute(object criteria);
   void OnInvoke(DataPortalEventArgs e);
   void OnInvokeComplete(DataPortalEventArgs e);
   void OnException(DataPortalEventArgs e, Exception ex);
  }
 }
