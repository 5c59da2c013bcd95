 /*
  * Selection modes for a dial; NotDefined is zero, so an unset value holds it.
  */
 namespace JalreZa.Tools
 {
  public enum DialSelectionMode
  {
   NotDefined,
   Single,
   Multi,
   MultiWithChildren
  }
 }
