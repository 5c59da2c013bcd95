 /*
  * Editable object contract that adds read-only switches and Delete to status and busy tracking.
  */
 namespace JalreZa.Business
 {
  public interface IEditableBusinessObject : ITrackStatus, INotifyBusy
  {
   bool IsReadOnly { get; set; }
   bool SuppressReadOnly { get; set; }
   void Delete();
  }
 }
