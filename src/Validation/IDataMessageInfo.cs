 /*
  * Exposes all MessageInfo validation messages as one enumerable.
  */
 using JalreZa.Validation;
 using System.Collections.Generic;

 namespace JalreZa.Validation
 {
  public interface IDataMessageInfo
  {
   IEnumerable<MessageInfo> GetAllMessages();
  }
 }
