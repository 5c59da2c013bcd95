 using JalreZa.Security;
 using System.Security.Principal;
 using System.Threading;

 namespace JalreZa.Application
 {
  internal sealed class ContextManager : IContextManager
  {

   /// <summary>
   /// Set during construction, so only async flows from the constructing context start with this
   /// principal; others get an unauthenticated principal until they set a user.
   /// </summary>
   private AsyncLocal<IDefaultPrincipal> _user = new AsyncLocal<IDefaultPrincipal>
   {
    Value = Security.Principal.UnauthenticatedPrincipal()
   };

   public IDefaultPrincipal GetUser()
   {
    return _user.Value ?? Security.Principal.UnauthenticatedPrincipal();
   }

   public void SetUser(IDefaultPrincipal principal)
   {
    _user.Value = principal;
   }
  }
 }
