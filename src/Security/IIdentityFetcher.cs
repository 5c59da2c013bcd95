 namespace JalreZa.Security
 {
  /// <summary>
  /// Used for regular login.
  /// </summary>
  public interface IIdentityFetcher
  {
   /// <summary>
   /// Turns IdentityParams into IdentityData in a single call.
   /// </summary>
   IdentityData Fetch(IdentityParams identityParams);
  }
 }
