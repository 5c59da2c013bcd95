 /*
  * Delegate shapes for asynchronous factory calls that take zero to five typed arguments. Each
  * takes a completion handler first and returns void, so the result of type R arrives through that
  * handler as a DataPortalResult<R>.
  */
 using JalreZa.Transport.Client;
 using System;

 namespace JalreZa.Business
 {
  public delegate void AsyncFactoryDelegate<R>(EventHandler<DataPortalResult<R>> completed);
  public delegate void AsyncFactoryDelegate<R, T>(EventHandler<DataPortalResult<R>> completed, T arg);
  public delegate void AsyncFactoryDelegate<R, T1, T2>(EventHandler<DataPortalResult<R>> completed, T1 arg1, T2 arg2);
  public delegate void AsyncFactoryDelegate<R, T1, T2, T3>(EventHandler<DataPortalResult<R>> completed, T1 arg1, T2 arg2, T3 arg3);
  public delegate void AsyncFactoryDelegate<R, T1, T2, T3, T4>(EventHandler<DataPortalResult<R>> completed, T1 arg1, T2 arg2, T3 arg3, T4 arg4);
  public delegate void AsyncFactoryDelegate<R, T1, T2, T3, T4, T5>(EventHandler<DataPortalResult<R>> completed, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5);
 }
