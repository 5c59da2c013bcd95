 /*
  * Gives an object a settable IDialContainer, the source it looks up dials in by code.
  */
 using JalreZa.Tools;

 namespace JalreZa.Business
 {
  public interface IDialContainerClient
  {
   IDialContainer DialContainer { get; set; }
  }
 }
