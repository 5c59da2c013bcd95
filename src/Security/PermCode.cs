 namespace JalreZa.Security
 {
  /// <summary>
  /// Permission values of the tool module dial's ToolPerm and ToolPermStock columns.
  /// </summary>
  public enum PermCode
  {
   Update = 1
  }
 }
