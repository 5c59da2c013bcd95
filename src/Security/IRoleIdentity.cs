 namespace JalreZa.Security
 {
  /// <summary>
  /// Custom identity interface.
  /// </summary>
  public interface IRoleIdentity
  {
   /// <summary>
   /// Exposes one role as a read-only string.
   /// </summary>
   string Role { get; }
  }
 }
