 /*
  * A named field holding an untyped value and its status, with flags choosing which status checks
  * the field affects.
  */
 using JalreZa.Business.ObjectLogging;

 namespace JalreZa.Business.FieldManager
 {
  public interface IFieldData : ITrackStatus, INotifyBusy
  {
   string Name { get; }
   object Value { get; set; }
   bool AffectsIsDirty { get; }
   bool AffectsIsValid { get; }
   bool AffectsIsBusy { get; }
   void MarkClean();
  }
 }
