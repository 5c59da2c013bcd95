 /*
  * Persistence metadata for updating, shaped like Insert. IsInput starts true, and IsOutput
  * becomes true only when Output is non-null.
  */
 using JalreZa.Data;

 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
  public sealed class Update : Persistence
  {
   public static Update Default { get; private set; } = new Update();
   public bool IsInput { get; set; } = true;
   public bool IsOutput => Output != null;
   public OutputMapping Output { get; set; }

   public Update() { }
   public Update(bool process) : base(process) { }
  }
 }
