 /*
  * Reads a member of the given target and returns its value as object.
  */
 namespace JalreZa.Reflection
 {
  public delegate object DynamicMemberGetDelegate(object target);
 }
