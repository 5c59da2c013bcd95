 namespace JalreZa.Business
 {
  /// <summary>
  /// Status of an object: the Self members cover the object alone, the others its children too.
  /// </summary>
  public interface ITrackStatus
  {
   bool IsValid { get; }
   bool IsSelfValid { get; }
   bool IsDirty { get; }
   bool IsSelfDirty { get; }
   bool IsDeleted { get; }
   bool IsNew { get; }
  }
 }
