 /*
  * Exposes a ChildChanged event whose handlers receive ChildChangedEventArgs.
  */
 using System;

 namespace JalreZa.Business
 {
  public interface INotifyChildChanged
  {
   event EventHandler<ChildChangedEventArgs> ChildChanged;
  }
 }
