 /*
  * Exposes two busy flags, IsBusy and IsSelfBusy, for status tracking.
  */
 namespace JalreZa.Business
 {
  public interface INotifyBusy
  {
   bool IsBusy { get; }
   bool IsSelfBusy { get; }
  }
 }
