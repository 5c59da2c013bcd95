 /*
  * Persistence metadata for inserting. IsInput starts true, and the property counts as output only
  * once an OutputMapping is assigned.
  */
 using JalreZa.Data;

 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
  public sealed class Insert : Persistence
  {
   public static Insert Default { get; private set; } = new Insert();
   public bool IsInput { get; set; } = true;
   public bool IsOutput => Output != null;
   public OutputMapping Output { get; set; }

   public Insert() { }
   public Insert(bool process) : base(process) { }
  }
 }
