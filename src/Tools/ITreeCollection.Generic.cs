 /*
  * Internal typed tree collection: looks up items by id and children by parent id, and reassigns
  * ids.
  */
 namespace JalreZa.Tools
 {
  internal interface ITreeCollection<T>
  {
   T GetItem(int id);
   T[] GetChildItems(int idParent);
   void RaiseCollectionChangedReset();
   void UpdateIDAndReferences(T item, int newID);
  }
 }
