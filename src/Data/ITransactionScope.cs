 /*
  * A disposable transaction scope with a single Complete method.
  */
 using System;

 namespace JalreZa.Data
 {
  public interface ITransactionScope : IDisposable
  {
   void Complete();
  }
 }
