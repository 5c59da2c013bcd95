 namespace JalreZa.Business.FieldManager
 {
  /// <summary>
  /// Marks metadata attached to a registered property; PropertyInfo keys it by its runtime type.
  /// </summary>
  public interface IPropertyMetadata
  {
  }
 }
