 namespace JalreZa.Data
 {
  /// <summary>
  /// Marks an object or list that the persistence helpers can read and write.
  /// </summary>
  public interface IPersistable
  {
  }
 }
