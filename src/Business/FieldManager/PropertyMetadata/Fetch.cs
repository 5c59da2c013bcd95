 /*
  * Persistence metadata for fetching. Default keeps the base class's Process value of true.
  */
 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
  public sealed class Fetch : Persistence
  {
   public static Fetch Default { get; private set; } = new Fetch();
   
   public Fetch() { }
   public Fetch(bool process) : base(process) { }
  }
 }
