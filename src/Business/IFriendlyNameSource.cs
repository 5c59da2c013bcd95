 /*
  * Maps a property name to a display name.
  */
 namespace JalreZa.Business
 {
  public interface IFriendlyNameSource
  {
   string GetFriendlyName(string propertyName);
  }
 }
