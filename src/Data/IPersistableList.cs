 /*
  * Persistable list that adds new items, exposes its items' managed properties and enumerates them
  * as IPersistableObject.
  */
 using JalreZa.Business;
 using JalreZa.Business.FieldManager;
 using JalreZa.Tools;
 using System.Collections.Generic;

 namespace JalreZa.Data
 {
  public interface IPersistableList : IPersistable, IBusinessObject, ITrackStatus, INotifyBusy
  {
   IPersistableObject AddNew();
   IPropertyInfo[] GetItemManagedProperties();
   IEnumerable<IPersistableObject> GetPersistableItems();
  }
 }
