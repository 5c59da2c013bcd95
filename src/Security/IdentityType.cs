 /*
  * Kinds of identity credentials; LOGIN is the zero value and therefore the default.
  */
 namespace JalreZa.Security
 {
  public enum IdentityType
  {
   LOGIN,
   PIN,
   EAN,
   FACEBOOK,
   GOOGLE,
   MICROSOFT,
   TWITTER,
   TOKEN,
   APIKEY,
   SESSIONTOKEN
  }
 }
