using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Data;

namespace JalreZa.Tools;

/// <summary>
/// Defines the base class for a tree structure collection of elements that have internal references to their parents.
/// </summary>
/// <remarks>
/// Can only be created on derived classes.
/// </remarks>
/// <typeparam name="T">
/// Type of the business class being created.
/// </typeparam>
/// <typeparam name="C">
/// Type of the child business class being contained.
/// </typeparam>
[Serializable]
public abstract class TreeCollectionBase<T, C> : DialBase<T, C>, ITreeCollection<C>, ITreeCollection
    where T : TreeCollectionBase<T, C> where C : TreeBase<C>, ITree
{
    /// <summary>
    /// Constant containing the number of digitis to be used in each level code.
    /// </summary>
    protected internal const int SortWidth = 5;

    /// <summary>
    /// Defines the initial level of the tree (a value of -1 indicates all levels should be uncollapsed).
    /// </summary>
    protected internal int _expandLevel = 1;
    
    /// <summary>
    /// When false, third party code is managing the tree information, so it will not be done automatically by the framework.
    /// </summary>
    protected bool _updateItemTreeInfoOnAdd = true;

    /// <summary>
    /// False after deserialization and after ClearTreeInfo; EnsureTreeInfo uses it to rebuild
    /// level, sort and visibility on demand.
    /// </summary>
    [NonSerialized]
    protected internal bool _treeInfoFilled;
    [NonSerialized]
    private Dictionary<int, ITree>? _items;
    /// <summary>
    /// Maps a parent ID to the array of its children, in collection order. Root items are under
    /// int.MinValue. It is cleared on structure changes and rebuilt lazily.
    /// </summary>
    [NonSerialized]
    private Dictionary<int, C[]>? _parents;
    [NonSerialized]
    private Dictionary<int, int>? _itemIndexes;

    #region Constructor, Serialization

    /// <summary>
    /// Creates a new instance of the type.
    /// </summary>
    protected TreeCollectionBase() : base()
    {
        // prevent direct creation
    }

    /// <summary>
    /// Initializes a new instance of the business class.
    /// </summary>
    /// <param name="info">The <see cref="SerializationInfo" /> used to retrieve business object's data.</param>
    /// <param name="context">The <see cref="StreamingContext" /> that indicates the source of the serialization stream.</param>
    protected TreeCollectionBase(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        // do nothing
    }

    /// <summary>
    /// Applies the data when the serialization process is completed.
    /// </summary>
    protected override void OnDeserialized()
    {
        base.OnDeserialized();

        _treeInfoFilled = false;
    }

    /// <summary>
    /// Prepares the object for serialization.
    /// </summary>
    /// <param name="info">The <see cref="SerializationInfo" /> used to store object state data.</param>
    protected override void OnGetState(SerializationInfo info)
    {
        base.OnGetState(info);
        info.AddValue(nameof(_expandLevel), _expandLevel);
        info.AddValue(nameof(_updateItemTreeInfoOnAdd), _updateItemTreeInfoOnAdd);
    }

    /// <summary>
    /// Sets the state of the object after it has been deserialized.
    /// </summary>
    /// <param name="info">The <see cref="SerializationInfo" /> used to get object state data.</param>
    protected override void OnSetState(SerializationInfo info)
    {
        base.OnSetState(info);
        // The null-forgiving operators have no effect on these value types.
        _expandLevel = info.GetInt32(nameof(_expandLevel));
        _updateItemTreeInfoOnAdd = info.GetBoolean(nameof(_updateItemTreeInfoOnAdd));
    }

    #endregion

    #region Tree Navigation

    /// <summary>
    /// Gets or sets the initial level of the tree (a value of -1 indicates all levels should be uncollapsed).
    /// </summary>
    public virtual int ExpandLevel
    {
        get => _expandLevel;
        set
        {
            if (_expandLevel != value)
            {
                _expandLevel = value;
                EnsureTreeInfo();

                // Items one level below the expand level stay visible, as the children of the last
                // expanded level. int.MaxValue is kept as it is so that adding 1 cannot overflow,
                // and -1 stands for all levels.
                var expandLevelInternal = _expandLevel == int.MaxValue || _expandLevel == -1 ? int.MaxValue : _expandLevel + 1;
                foreach (var child in Items)
                {
                    child._visible = child._level <= expandLevelInternal;
                    // With an expand level of 1, levels 0 to 2 are visible and levels 2 and up are
                    // collapsed.
                    child._collapsed = _expandLevel != -1 && child._level > _expandLevel;
                }

                RaiseCollectionChangedReset();
            }
        }
    }

    private void EnsureItemsDictionary()
    {
        if (_items == null)
        {
            FillItemsDictionary();
        }
    }

    private void FillParentDictionary()
    {
        // Groups in collection order, so children keep their relative order; FillTreeInfo relies
        // on this to build the sort paths.
        _parents = (from i in this
                    group i by i.IDParent into g
                    select g).ToDictionary(k => k.Key, e => e.ToArray());
    }

    /// <summary>
    /// Clears the internal index of children by parent
    /// </summary>
    protected void ClearParentDictionary()
    {
        _parents = null;
    }

    private void FillItemsDictionary()
    {
        // Add throws on duplicate IDs, so every item in the collection must have a unique ID.
        _items = new Dictionary<int, ITree>(Items.Count);
        foreach (var child in Items)
        {
            _items.Add(child.ID, child);
        }
    }

    private void EnsureItemIndexesDictionary()
    {
        if (_itemIndexes == null)
        {
            FillItemIndexesDictionary();
        }
    }

    private void FillItemIndexesDictionary()
    {
        // Caches positions; any change to the collection clears it in OnCollectionChanged, because
        // indexes move.
        _itemIndexes = new Dictionary<int, int>(Count);
        for (var index = 0; index < Count; index++)
        {
            _itemIndexes.Add(this[index].ID, index);
        }
    }

    private void ClearItemIndexesDictionary()
    {
        _itemIndexes = null;
    }

    /// <summary>
    /// Gets a specific item in the collection using its unique identity.
    /// </summary>
    /// <param name="id">ID of the item to be searched.</param>
    /// <returns>The item, or default value if none is found.</returns>
    public C? GetItem(int id)
    {
        EnsureItemsDictionary();

        ITree? result;
        // Returns default for an unknown ID, including the int.MinValue root marker.
        if (!_items!.TryGetValue(id, out result))
        {
            return default;
        }

        return (C)result;
    }

    /// <summary>
    /// Gets the item belonging to current parent specified.
    /// </summary>
    /// <param name="item"> Item that owns the parent to search for. </param>
    /// <param name="level"> Level of the parent to search for. </param>
    /// <returns>Parent of the item, or null if the parent is the virtual root of the collection.</returns>
    public C? GetParentItem(C? item, int level)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (level < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(level));
        }

        EnsureTreeInfo();

        // The loop stops when the item reaches the given level. If a parent ID is missing, GetItem
        // returns null and the next pass throws.
        while (item._level > level)
        {
            item = GetItem(item.IDParent);
        }

        return item;
    }

    /// <summary>
    /// Returns the child items of the parent specified. Note: it only gets the current level items.
    /// </summary>
    /// <param name="idParent">ID of the parent.</param>
    /// <returns>Child items in the parent specified.</returns>
    public C[] GetChildItems(int idParent)
    {
        return GetChildItems(idParent, false);
    }

    /// <summary>
    /// Returns the child items of the item specified.
    /// </summary>
    /// <param name="idParent">ID of the parent.</param>
    /// <param name="deepSeek">If true, also gets the descendants of the child items recursively.</param>
    /// <returns>Child items in the parent specified.</returns>
    public C[] GetChildItems(int idParent, bool deepSeek)
    {
        if (_parents == null)
        {
            FillParentDictionary();
        }

        var result = new List<C>();
        // Returns an empty array for an unknown parent; with deepSeek the result lists each
        // level's children before their descendants.
        if (_parents!.ContainsKey(idParent))
        {
            var items = _parents[idParent];
            result.AddRange(items);

            if (deepSeek)
            {
                foreach (var item in items)
                {
                    result.AddRange(GetChildItems(item.ID, deepSeek));
                }
            }
        }

        return result.ToArray();
    }

    /// <inheritdoc/>
    public int IndexOfFast(C item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        EnsureItemIndexesDictionary();
        
        if (!_itemIndexes!.TryGetValue(item.ID, out var index))
        {
            return -1;
        }

        return index;
    }

    /// <summary>
    /// Indicates whether the specified item is a child of the parent specified.
    /// </summary>
    /// <param name="parent"> Parent to validate. </param>
    /// <param name="item"> Item to validate. </param>
    /// <returns>
    /// True, if the specified item is a child of the parent; otherwise, false.
    /// </returns>
    public bool IsChildOf(C? parent, C? item)
    {
        if (parent is null)
        {
            throw new ArgumentNullException(nameof(parent));
        }

        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        var idParent = parent.ID;
        var idParentItem = item.IDParent;
        // Climbs parent links until it reaches the parent or the root marker. An ID that is not in
        // the collection would make GetItem return null.
        while (idParentItem != idParent && idParentItem != int.MinValue)
        {
            item = GetItem(idParentItem);
            idParentItem = item!.IDParent;
        }

        return idParentItem == idParent;
    }

    /// <summary>
    /// Ensures the tree level and sort information is calculated.
    /// </summary>
    public void EnsureTreeInfo()
    {
        if (!_treeInfoFilled)
        {
            FillTreeInfo();
        }
    }

    /// <summary>
    /// Forces the recalculation of the tree level and sort information. Call this method when the tree structure changes.
    /// </summary>
    public virtual void FillTreeInfo()
    {
        ClearTreeInfo();
        // The flag is set before the fill, so any reads during the recursion do not start a second
        // fill.
        _treeInfoFilled = true;
        FillParentDictionary();
        FillTreeInfo(null, -1, "");
        // The parent index is thrown away after the fill and rebuilt on the next GetChildItems;
        // the item dictionary is rebuilt to match the current items.
        ClearParentDictionary();
        FillItemsDictionary();
    }

    /// <summary>
    /// Clears the tree structure of all the items in the collection.
    /// </summary>
    public void ClearTreeInfo()
    {
        foreach (var i in Items)
        {
            i.ClearTreeInfo();
        }

        _treeInfoFilled = false;
    }

    /// <summary>
    /// Calculates recursively all the level and sort properties.
    /// </summary>
    /// <param name="parent"> Parent tree node in current level to start internal calculations. </param>
    /// <param name="level"> Parent node tree level. </param>
    /// <param name="sort"> Parent tree node binary sort information, added the current number of child. </param>
    protected void FillTreeInfo(C? parent, int level, string sort)
    {
        // Assumption: The collection is in the correct sort order
        var idParent = parent == null ? int.MinValue : parent.ID;
        level++;
        var last = default(C);
        var n = 0;
        if (!_parents!.TryGetValue(idParent, out var items))
        {
            items = Array.Empty<C>();
        }

        foreach (var item in items)
        {
            item._level = level;
            // Each level adds its sibling index padded to five digits. For example, the third
            // child of the second root is "00001" + "00002" = "0000100002", so an ordinal string
            // sort gives tree order.
            item._sort = sort + n.ToString().PadLeft(SortWidth, '0');
            item._visible = parent == null || !parent._collapsed;
            // Items deeper than the expand level start collapsed, none at -1. Visibility comes
            // from the parent's collapsed flag, which was set one call earlier.
            item._collapsed = _expandLevel != -1 && level > _expandLevel;
            n++;

            FillTreeInfo(item, level, item._sort);
            last = item;
        }

        if (last != null)
        {
            last._lastNode = true;
        }

        if (parent != null)
        {
            parent._hasChildNodes = last != null;
        }
    }

    private void UpdateNewBranchTreeInfo(C item, C? parent)
    {
        // The parent's level and sort are read below, so they must be calculated first.
        EnsureTreeInfo();
        var idParent = parent == null ? int.MinValue : parent.ID;
        // Read before the item is re-parented, so n is the current number of siblings and the item
        // is placed after them.
        var siblings = GetChildItems(idParent);
        var n = siblings.Length;

        item.Level = parent == null ? 0 : parent._level + 1;
        item.Sort = (parent == null ? "" : parent._sort) + n.ToString().PadLeft(SortWidth, '0');
        item.Visible = true;
        if (_expandLevel != -1 && item._level > _expandLevel)
        {
            item.Collapsed = true;
        }

        foreach (var child in siblings)
        {
            child.LastNode = false;
        }

        item.LastNode = true;

        if (parent != null)
        {
            parent.HasChildNodes = true;
        }

        // Expands any collapsed ancestors so the moved or added item can be seen.
        ExpandParent(parent);
        // Renumbers the item's descendants under the new sort prefix and level.
        UpdateNewBranchTreeInfo(item);
    }

    private void UpdateNewBranchTreeInfo(C parent)
    {
        var items = GetChildItems(parent.ID);
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            item._level = parent._level + 1;
            item._sort = parent._sort + i.ToString().PadLeft(SortWidth, '0');
            item._visible = !parent._collapsed;
            UpdateNewBranchTreeInfo(item);
        }
    }

    private void UpdateOriginalBranchTreeInfo(C item, C? parent)
    {
        C[] children;
        if (parent is not null)
        {
            children = GetChildItems(parent.ID);
            parent.HasChildNodes = children.Length != 0;
        }
        else
        {
            children = GetChildItems(int.MinValue);
        }

        if (children.Length != 0)
        {
            Array.Sort(children, CompareItemsBySort);

            // When the remaining children have no last node, only that flag is fixed. Otherwise
            // the siblings are renumbered to close the gap left by the removed item.
            if (!children.Any(i => i._lastNode))
            {
                children[children.Length - 1].LastNode = true;
            }
            else
            {
                var sortNode = parent is null ? string.Empty : parent._sort;
                for (var i = 0; i < children.Length; i++)
                {
                    var child = children[i];
                    child._sort = sortNode + i.ToString().PadLeft(SortWidth, '0');
                    UpdateOriginalBranchTreeInfo(child);
                }
            }
        }
    }

    private void UpdateOriginalBranchTreeInfo(C parent)
    {
        var children = GetChildItems(parent.ID);
        for (var i = 0; i < children.Length; i++)
        {
            var child = children[i];
            child._sort = parent._sort + i.ToString().PadLeft(SortWidth, '0');
            UpdateOriginalBranchTreeInfo(child);
        }
    }

    #endregion

    #region IsSelected Implementation

    /// <summary>
    /// Makes all the tree nodes to be visible and expanded.
    /// </summary>
    public void ExpandAll()
    {
        foreach (var item in this)
        {
            item._visible = true;
            item._collapsed = false;
        }

        RaiseCollectionChangedReset();
    }

    /// <summary>
    /// Only traverses the TRee and hide nodes that are not on the first level and collapse all of them.
    /// </summary>
    public void CollapseAll()
    {
        foreach (var item in this)
        {
            // Root items stay visible; everything else is hidden, and every item is marked
            // collapsed.
            if (item._level != 0)
            {
                item._visible = false;
            }

            item._collapsed = true;
        }

        RaiseCollectionChangedReset();
    }

    /// <summary>
    /// Indicates whether the select all operation can be performed.
    /// </summary>
    /// <returns> A value indicating if it can <see cref="SelectAll"/>. </returns>
    public bool CanSelectAll()
    {
        return !IsReadOnly;
    }

    /// <summary>
    /// Marks all the items in the collection as selected, except the ones specified.
    /// </summary>
    /// <param name="exceptItems">Items to be excluded from the select all operation.</param>
    public void SelectAll(IEnumerable<C>? exceptItems = null)
    {
        if (!CanSelectAll())
        {
            return;
        }

        // Uses reference equality unless C overrides Equals and GetHashCode.
        HashSet<C>? exceptItemsIndex = exceptItems == null ? null : new HashSet<C>(exceptItems);
        using (CollectionChangedBatch(true))
        {
            foreach (var i in this.Where(i => i.IsSelectable && !(exceptItemsIndex is not null && exceptItemsIndex.Contains(i))))
            {
                // Sets the stored flag directly, so no selection cascade runs. The batch groups
                // the change notifications.
                i.IsSelectedInternal = true;
            }
        }
    }

    /// <summary>
    /// Indicates whether the unelect all operation can be performed.
    /// </summary>
    /// <returns> A value indicating if it can <see cref="UnselectAll"/>. </returns>
    public bool CanUnselectAll()
    {
        return !IsReadOnly;
    }

    /// <summary>
    /// Unmarks all the items in the collection as selected.
    /// </summary>
    public void UnselectAll()
    {
        if (!CanUnselectAll())
        {
            return;
        }

        using (CollectionChangedBatch(true))
        {
            foreach (var i in this.Where(i => i.IsSelectable))
            {
                i.IsSelectedInternal = false;
            }
        }
    }

    #endregion

    void ITreeCollection<C>.RaiseCollectionChangedReset()
    {
        RaiseCollectionChangedReset();
    }

    void ITreeCollection<C>.UpdateIDAndReferences(C item, int newID)
    {
        UpdateIDAndReferences(item, newID);
    }

    private void UpdateIDAndReferences(TreeBase<C> item, int newID)
    {
        // Children are pointed at the new ID before the item's ID changes, while they can still be
        // found under the old ID.
        var children = GetChildItems(item.ID);
        foreach (var child in children)
        {
            child.IDParent = newID;
        }

        item.ID = newID;
        // The item dictionary and the position cache are keyed by ID, so they have to be rebuilt
        // after the ID changes.
        FillItemsDictionary();
        ClearItemIndexesDictionary();
    }

    private static int CompareItemsBySort(C? x, C? y)
    {
        if (x is null)
        {
            return y is null ? 0 : -1;
        }

        if (y is null)
        {
            return 1;
        }

        return x._sort.CompareTo(y._sort);
    }

    #region ChangeParent

    /// <summary>
    /// Changes the selected tree collection item to another parent.
    /// </summary>
    /// <param name="item">The item to be modified.</param>
    /// <param name="idParent">ID of the new parent.</param>
    public void ChangeParent(C? item, int idParent)
    {
        var parent = GetItem(idParent);
        if (parent is null)
        {
            throw new ArgumentException("Parent item with the provided IDParent was not found.");
        }

        ChangeParent(item, parent);
    }

    /// <summary>
    /// Changes the selected tree collection item to another parent.
    /// </summary>
    /// <param name="item">The item to be modified.</param>
    /// <param name="parent">The new parent.</param>
    public void ChangeParent(C? item, C? parent)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (!Contains(item))
        {
            throw new ArgumentException("Item does not belong to the current collection.");
        }

        if (!item.CanChangeParent())
        {
            throw new Exception("Item cannot change its parent.");
        }

        if (parent is null)
        {
            throw new ArgumentNullException(nameof(parent));
        }

        if (!Contains(parent))
        {
            throw new ArgumentException("Parent does not belong to the current collection.");
        }

        if (!CheckHierarchyRules(parent, item))
        {
            throw new Exception("Item cannot be added under specified parent.");
        }

        if (!item.CanChangeParent(parent))
        {
            throw new Exception("Item cannot be added under specified parent.");
        }

        var oldParent = GetItem(item.IDParent);
        using (CollectionChangedBatch(true))
        {
            // The new branch info is calculated while the item is still filed under its old
            // parent. The index is then cleared so the old parent's children are looked up again
            // without the item.
            UpdateNewBranchTreeInfo(item, parent);
            ClearParentDictionary();
            item.IDParent = parent.ID;
            UpdateOriginalBranchTreeInfo(item, oldParent);
            // oldParent is null when the item was a root; the null is passed on despite the
            // operator.
            item.OnParentChangedInternal(oldParent!, parent);
        }
    }

    /// <summary>
    /// Allows to perform an additional hierarchy check.
    /// </summary>
    /// <param name="parent">Parent to be evaluated.</param>
    /// <param name="child">Child to be evaluated.</param>
    /// <returns>True, if the parent and child can be added together.</returns>
    protected virtual bool CheckHierarchyRules(C? parent, C? child)
    {
        return true;
    }

    ITree? ITreeCollection.GetItem(int id)
    {
        return GetItem(id);
    }

    ITree? ITreeCollection.GetParentItem(ITree? item, int level)
    {
        return GetParentItem(item as C, level);
    }

    ITree[]? ITreeCollection.GetChildItems(int idParent)
    {
        return GetChildItems(idParent);
    }

    int ITreeCollection.IndexOf(ITree item)
    {
        return IndexOfFast((item as C)!);
    }

    bool ITreeCollection.CheckHierarchyRules(ITree? parent, ITree? child)
    {
        return CheckHierarchyRules(parent as C, child as C);
    }

    bool ITreeCollection.IsChildOf(ITree? parent, ITree? item)
    {
        return IsChildOf(parent as C, item as C);
    }

    void ITreeCollection.ChangeParent(ITree? item, int idParent)
    {
        ChangeParent(item as C, idParent);
    }

    void ITreeCollection.ChangeParent(ITree? item, ITree? parent)
    {
        ChangeParent(item as C, parent as C);
    }

    #endregion

    #region Add/Remove/Edit

    /// <inheritdoc/>
    public void Add(C item)
    {
        C? parent = GetItem(item.IDParent);
        AddInternal(item, parent);
    }

    /// <summary>
    /// Adds an object to the end of the collection.
    /// </summary>
    /// <param name="item"> The item to add to the collection, </param>
    /// <param name="idParent">The ID of the parent of the item.</param>
    /// <exception cref="Exception">
    /// CheckHierarchyRules returned False. You cannot use this overload under that condition.
    /// </exception>
    protected void Add(C? item, int idParent)
    {
        var parent = GetItem(idParent);
        AddInternal(item!, parent);
    }

    private void AddInternal(C item, C? parent)
    {
        // When third-party code manages the tree info, hierarchy checks and sort calculation are
        // skipped.
        if (_updateItemTreeInfoOnAdd)
        {
            if (!CheckHierarchyRules(parent, item))
            {
                throw new Exception("Item cannot be added under specified parent.");
            }

            UpdateNewBranchTreeInfo(item, parent);
        }

        if (parent is not null)
        {
            item.IDParent = parent.ID;
        }

        // Assumes the item dictionary already exists; Add throws on a duplicate ID.
        _items!.Add(item.ID, item);
        base.Add(item);

        if (parent is not null)
        {
            parent.RaiseHasFilterSatisfyingChildNodesChanged();
        }
    }

    private void ExpandParent(C? parent)
    {
        if (parent == null || !parent._collapsed)
        {
            return;
        }

        var children = GetChildItems(parent.ID);
        foreach (var item in children)
        {
            item.Visible = true;
        }

        parent.Collapsed = false;
        ExpandParent(GetItem(parent.IDParent));
    }

    /// <inheritdoc/>
    protected override void InsertItem(int index, C? item)
    {
        base.InsertItem(index, item);
    }

    /// <inheritdoc/>
    protected override void RemoveItem(int index)
    {
        var child = Items[index];
        // Only direct children are removed explicitly, and base.Remove sends each one back through
        // RemoveItem, so the removal cascades down the whole branch.
        var children = GetChildItems(child.ID);
        foreach (var item in children)
        {
            base.Remove(item);
        }

        _items?.Remove(child.ID);
        // The index is looked up again because removing the children can shift this item's
        // position.
        base.RemoveItem(IndexOf(child));

        UpdateOriginalBranchTreeInfo(child, GetItem(child.IDParent));
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, C? item)
    {
        base.SetItem(index, item);
    }

    /// <summary> Raises the <see cref="System.Collections.ObjectModel.ObservableCollection{T}.CollectionChanged"/> event with the provided arguments. </summary>
    /// <param name="e"> arguments of the event being raised. </param>
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Positions and parent groupings can change with any collection change, so both caches are
        // dropped. Inside a batch they are kept.
        if (ShouldRaiseCollectionChanged)
        {
            ClearItemIndexesDictionary();
            ClearParentDictionary();
        }

        base.OnCollectionChanged(e);
    }

    /// <summary>
    /// Called by a child object when it changes so the collection can perform any internal actions if needed. The base class calls the parent's MarkDirty when called by a child.
    /// </summary>
    /// <param name="e">Event arguments object containing detail about the underlying event.</param>
    protected override void OnChildChanged(ChildChangedEventArgs e)
    {
        // Changing a parent ID moves the child to another group, so the parent index is thrown
        // away.
        if (e.PropertyChangedArgs?.PropertyName == nameof(ITree.IDParent))
        {
            var child = e.ChildObject as C;
            if (child is not null && Contains(child))
            {
                ClearParentDictionary();
            }
        }

        base.OnChildChanged(e);
    }

    #endregion

    #region Data Update

    /// <summary>
    /// Gets the items ordered by level in order to consider the tree branch when updating parent/child items.
    /// </summary>
    protected IEnumerable<C> GetItemsOrderedForUpdate()
    {
        EnsureTreeInfo();
        // Parents are saved before their children, so new parent IDs exist in the data store when
        // the child rows are written.
        return this.OrderBy(i => i._level);
    }

    /// <summary>
    /// Deletes the removed items and updates the remaining ones ordered by level.
    /// </summary>
    protected virtual void UpdateCore()
    {
        using (CollectionChangedBatch(false))
        {
            // Deletes run before updates in the same transaction, and the list is cleared so the
            // items are not deleted twice.
            foreach (var item in DeletedList)
            {
                item.DeleteSelfInternal();
            }

            DeletedList.Clear();
            foreach (var item in GetItemsOrderedForUpdate())
            {
                item.UpdateInternal();
            }
        }
    }

    /// <inheritdoc/>
    protected override void DataPortalUpdate()
    {
        using var t = JalreZa.Services.ServiceProvider.GetService<ITransactionScopeFactory>().Create();
        UpdateCore();
        // Without Complete, disposing the scope rolls back, so an exception in UpdateCore leaves
        // no partial changes.
        t.Complete();
    }

    #endregion
}
