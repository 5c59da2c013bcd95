 namespace JalreZa.Business
 {
  /// <summary>
  /// A command run through the data portal; an update of it executes the command.
  /// </summary>
  public interface ICommandObject
  {
   string GetCode();
  }
 }
