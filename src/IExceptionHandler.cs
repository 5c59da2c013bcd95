 using System;

 namespace JalreZa
 {
     public interface IExceptionHandler
     {
         /// <summary>
         /// Shares its name with JalreZa.Transport.Server.IExceptionHandler; qualify it when both
         /// namespaces are imported.
         /// </summary>
         bool HandleException(Exception exception, object source);
     }
 }
