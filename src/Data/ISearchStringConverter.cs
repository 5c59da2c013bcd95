 /*
  * Rewrites a search string into another string form.
  */
 using System;

 namespace JalreZa.Data
 {
  public interface ISearchStringConverter
  {
   string Convert(string searchString);
  }
 }
