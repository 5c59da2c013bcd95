 /*
  * Writes arg into a member of the given target object.
  */
 namespace JalreZa.Reflection
 {
  public delegate void DynamicMemberSetDelegate(object target, object arg);
 }
