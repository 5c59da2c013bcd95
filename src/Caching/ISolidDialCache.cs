 /*
  * Dial cache looked up by code plus parameters. Removal takes only the code, and SaveAsync is a
  * separate step.
  */
 using JalreZa.Tools;
 using System.Threading.Tasks;

 namespace JalreZa.Caching
 {
  public interface ISolidDialCache
  {
   IDial GetDial(string code, Parameter[] parameters);
   Task<IDial> GetDialAsync(string code, Parameter[] parameters);
   Task SetDialAsync(string code, IDial dial, Parameter[] parameters);
   Task RemoveDialAsync(string code);
   Task SaveAsync();
  }
 }
