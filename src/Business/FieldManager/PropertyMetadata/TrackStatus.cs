 /*
  * Metadata choosing whether a property affects dirty, valid and busy status. Each constructor
  * argument defaults to true, so Default affects all three.
  */
 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
  public sealed class TrackStatus : IPropertyMetadata
  {
   public static TrackStatus Default { get; private set; } = new TrackStatus();
   public bool AffectsIsDirty { get; private set; }
   public bool AffectsIsValid { get; private set; }
   public bool AffectsIsBusy { get; private set; }

   /// <summary>
   /// For example, new TrackStatus(false) turns off only AffectsIsDirty; the other two flags stay
   /// true.
   /// </summary>
   public TrackStatus(bool affectsIsDirty = true, bool affectsIsValid = true, bool affectsIsBusy = true)
   {
    AffectsIsDirty = affectsIsDirty;
    AffectsIsValid = affectsIsValid;
    AffectsIsBusy = affectsIsBusy;
   }
  }
 }
