 /*
  * Names the five data portal operations; the Advanced EditorBrowsable setting can hide the enum
  * from editor completion lists.
  */
 using System.ComponentModel;

 namespace JalreZa.Transport
 {
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  public enum DataPortalOperation
  {
   Create,
   Fetch,
   Update,
   Delete,
   Execute
  }
 }
