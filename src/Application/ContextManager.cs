 using JalreZa.Security;
 using System.Security.Principal;
 using System.Threading;

 namespace JalreZa.Application
 {
  internal sealed class ContextManager : IContextManager
  {

   /// <summary>
   /// Set during construction, so only async flows from the constructing context start with this
   /// principal; others see null.
   /// </summary>
   private AsyncLocal<IDefaultPrincipal> _user = new AsyncLocal<IDefaultPrincipal>
   {
    Value = (IDefaultPrincipal)Security.Principal.UnauthenticatedPrincipal()
   };

   public IDefaultPrincipal GetUser()
   {
    return _user.Value;
   }

   public void SetUser(IDefaultPrincipal principal)
   {
    _user.Value = principal;
   }
  }
 }
