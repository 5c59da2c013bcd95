 /*
  * Ways criteria combine or match; And is zero and therefore the default.
  */
 namespace JalreZa.Tools
 {
 public enum CriteriaType
  {
   And,
   Like,
   Contains
  }
 }
