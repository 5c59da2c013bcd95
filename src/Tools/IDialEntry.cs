 /*
  * An entry's fixed fields are read-only; other properties are read and written by name.
  */
 namespace JalreZa.Tools
 {
  /// <summary>
  /// Interface for Dial entry.
  /// </summary>
  public interface IDialEntry
  {
   int ID { get; }
   string Code { get; }
   object Value { get; }
   string DisplayText { get; }
   string Icon { get; }
   object GetPropertyValue(string propertyName);
   void SetPropertyValue(string propertyName, object value);
  }
 }
