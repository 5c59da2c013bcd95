 /*
  * Editable list with status tracking, a read-only flag and access to its deleted items.
  */
 using System.Collections;

 namespace JalreZa.Business
 {
  public interface IEditableBusinessObjectList : ITrackStatus, INotifyBusy
  {
   bool IsReadOnly { get; set; }
   IEnumerable GetDeletedList();
  }
 }
