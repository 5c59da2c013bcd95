 /*
  * External form of the IDataPortalTarget hooks, which receives the target object as its first
  * argument.
  */
 using System;

 namespace JalreZa.Transport.Server
 {
  public interface IDataPortalTargetService
  {
   void OnInvoke(object target, DataPortalEventArgs e);
   void OnInvokeComplete(object target, DataPortalEventArgs e);
   void OnException(object target, DataPortalEventArgs e, Exception ex);
  }
 }
