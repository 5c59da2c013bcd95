 /*
  * Shared base for Fetch, Insert and Update metadata. Process is true unless the bool constructor
  * sets it, and Converter starts null.
  */
 using System;
using JalreZa.Data;

 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
  public abstract class Persistence : IPropertyMetadata
  {
   public bool Process { get; protected set; } = true;
   public IDataConverter Converter { get; set; }

   protected Persistence() { }

   protected Persistence(bool process)
   {
    Process = process;
   }
  }
 }
