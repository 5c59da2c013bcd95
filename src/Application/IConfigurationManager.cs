 namespace JalreZa.Application
 {
  /// <summary>
  /// Settings store read by ApplicationContext; an application may register its own in the
  /// service provider before first use.
  /// </summary>
  public interface IConfigurationManager
  {
   T GetValue<T>(string name);
   T GetValue<T>(string name, T defaultValue);
   void SetValue<T>(string name, T value);
  }
 }
