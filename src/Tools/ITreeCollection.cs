 /*
  * Holds ITree nodes linked by parent id. It looks up nodes, children and ancestors by level,
  * expands or collapses nodes, checks hierarchy rules and reparents a node by id or by node.
  */
 namespace JalreZa.Tools
 {
  public interface ITreeCollection
  {
   ITree GetItem(int id);
   ITree GetParentItem(ITree item, int level);
   ITree[] GetChildItems(int idParent);
   int IndexOf(ITree item);
   void EnsureTreeInfo();
   void FillTreeInfo();
   void ExpandAll();
   void CollapseAll();
   int ExpandLevel { get; set; }
   bool CheckHierarchyRules(ITree parent, ITree child);
   bool IsChildOf(ITree parent, ITree item);
   void ChangeParent(ITree item, int idParent);
   void ChangeParent(ITree item, ITree parent);
  }
 }
