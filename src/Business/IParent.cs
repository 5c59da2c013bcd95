 namespace JalreZa.Business
 {
  /// <summary>
  /// Marks an object that can be the parent of an IChild.
  /// </summary>
  public interface IParent
  {
  }
 }
