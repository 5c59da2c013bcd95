 namespace JalreZa.Tools
 {
  /// <summary>
  /// Common interface for Tree business objects, i.e. obejcts that implement
  /// a classical tree structure with backward links to parent node.
  /// </summary>
  public interface ITree
  {
   ITreeCollection Collection { get; }
   int ID { get; }
   /// <summary>
   /// Links to the parent by ID, not by reference; Collection.GetItem resolves the ID to a node.
   /// </summary>
   int IDParent { get; set; }
   int Level { get; set; }
   string Sort { get; set; }
   bool Visible { get; set; }
   bool Collapsed { get; set; }
   bool LastNode { get; set; }
   bool HasChildNodes { get; set; }
   bool HasFilterSatisfyingChildNodes { get; set; }
   ITree[] ChildItems { get; }
      
   object GetPropertyValue(string propertyName);
   void Collapse();
   void Expand();
   void ExpandParents();
   void NegateCollapsed();
   bool CanChangeParent();
   /// <summary>
   /// Two overloads: one with no argument and one with a proposed new parent.
   /// </summary>
   bool CanChangeParent(ITree newParent);
  }
 }
