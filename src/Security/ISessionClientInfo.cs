 
 namespace JalreZa.Security
 {
  /// <summary>
  /// Client information passed to session identity.
  /// </summary>
  public interface ISessionClientInfo
  {
   /// <summary>
   /// Each value is read through a method and returned as a string.
   /// </summary>
   string GetIPAddress();
   string GetHostName();
   string GetSystemInfo();
  }
 }
