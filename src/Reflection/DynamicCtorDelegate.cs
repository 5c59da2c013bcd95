 /*
  * Parameterless factory that returns a new instance typed as object.
  */
 namespace JalreZa.Reflection
 {
  public delegate object DynamicCtorDelegate();
 }
