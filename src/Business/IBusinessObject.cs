 /*
  * Minimal business object contract: a single GetCode method that returns a string.
  */
 using JalreZa.Security;

 namespace JalreZa.Business
 {
  public interface IBusinessObject
  {
   string GetCode();
  }
 }
