 /*
  * Calls a method on target with an argument array and returns its result as object.
  */
 namespace JalreZa.Reflection
 {
  public delegate object DynamicMethodDelegate(object target, object[] args);
 }
