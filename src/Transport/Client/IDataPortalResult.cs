 /*
  * Outcome of a data portal call: the object, any error and the caller's user state.
  */
 using System;

 namespace JalreZa.Transport.Client
 {
  public interface IDataPortalResult
  {
   object Object { get; }
   Exception Error { get; }
   object UserState { get; }
  }
 }
