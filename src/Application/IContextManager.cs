 /*
  * Gets and sets the current user principal, which ContextManager keeps per async flow.
  */
 using JalreZa.Security;

 namespace JalreZa.Application
 {
  public interface IContextManager
  {
   IDefaultPrincipal GetUser();
   void SetUser(IDefaultPrincipal principal);
  }
 }
