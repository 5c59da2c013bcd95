 namespace JalreZa.Business
 {
  /// <summary>
  /// Common behavior for all child objects.
  /// </summary>
  public interface IChild
  {
   /// <summary>
   /// Returns parent object or null of parent is not defined.
   /// </summary>
   IParent GetParent();

   /// <summary>
   /// Sets parent object for this child.
   /// </summary>
   /// <param name="parent">Parent object reference.</param>
   void SetParent(IParent parent);

   /// <summary>
   /// Tries to get parent object if it's existing, a valid object and type of requested parent type.
   /// </summary>
   /// <param name="parent">Returned parent instance.</param>
   /// <typeparam name="P">Parent's type to compare to.</typeparam>
   /// <returns>True if the parent is found and its type compares with specified type.</returns>
   bool TryGetParent<P>(out P parent);
  }
 }
