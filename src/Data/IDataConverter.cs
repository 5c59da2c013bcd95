 /*
  * Converts values in both directions between a source type and a target type.
  */
 using System;

 namespace JalreZa.Data
 {
  public interface IDataConverter
  {
   Type SourceType { get; }
   Type TargetType { get; }
   object ConvertSource(object value);
   object ConvertTarget(object value);
  }
 }
