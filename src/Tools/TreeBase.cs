using System;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Business;
using FieldManager = JalreZa.Business.FieldManager;

namespace JalreZa.Tools;

/// <summary>
/// Defines the base class for a tree structure element that has internal references to its parent.
/// </summary>
/// <remarks>
/// Can only be created on derived classes.
/// </remarks>
/// <typeparam name="T"> Type of the business class being created. </typeparam>
[Serializable]
public abstract class TreeBase<T> : DialEntryBase<T>, ITree where T : TreeBase<T>
{
    /// <summary>
    /// int.MinValue in _level means the tree info has not been calculated; EnsureTreeInfo uses it
    /// to ask the collection to fill it in lazily.
    /// </summary>
    [NonSerialized]
    internal int _level = int.MinValue;
    [NonSerialized]
    internal string _sort = string.Empty;
    [NonSerialized]
    internal bool _visible;
    [NonSerialized]
    internal bool _collapsed;
    [NonSerialized]
    internal bool _lastNode;
    [NonSerialized]
    internal bool _hasChildNodes;
    /// <summary>
    /// Starts as true and is set back to true after deserialization, unlike the other tree fields,
    /// which go back to false.
    /// </summary>
    [NonSerialized] private bool _hasFilterSatisfyingChildNodes = true;

    #region Business Properties

    /// <summary>
    /// Static member for property metadata.
    /// </summary>
    protected static readonly FieldManager.IPropertyInfo<int> IDParentProperty = RegisterProperty<int>(p => p.IDParent);
    
    /// <summary>
    /// Gets the collection object which owns the current item.
    /// </summary>
    [ItemProperty(false)]
    public ITreeCollection Collection => (ITreeCollection)Parent;

    /// <summary>
    /// Typed view of the same owner as Collection; it is null when the item has no parent
    /// collection, so callers check for null before use.
    /// </summary>
    private ITreeCollection<T> CollectionInternal => (ITreeCollection<T>)Parent;

    /// <summary>
    /// Gets or sets the ID of parent.
    /// </summary>
    [ItemProperty(false)]
    public int IDParent
    {
        get => ReadProperty(IDParentProperty);
        set => SetProperty(IDParentProperty, value);
    }

    /// <summary>
    /// Gets or sets the level of the element.
    /// </summary>
    [ItemProperty(false)]
    public int Level
    {
        // Reading the level can trigger a full FillTreeInfo on the owning collection the first
        // time it is read.
        get
        {
            EnsureTreeInfo();
            return _level;
        }
        // The setter only changes this item; sort, visibility and child data of other items are
        // not recalculated.
        set
        {
            if (_level != value)
            {
                _level = value;
                OnPropertyChanged(nameof(Level));
            }
        }
    }

    /// <summary>
    /// Gets or sets the sort order path.
    /// </summary>
    /// <remarks>
    /// This is a binary sort string used to sort all items according to the hierarchical structure of the tree.
    /// </remarks>
    [ItemProperty(false)]
    public string Sort
    {
        get
        {
            EnsureTreeInfo();
            return _sort;
        }
        set
        {
            if (_sort != value)
            {
                _sort = value;
                OnPropertyChanged(nameof(Sort));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the item is visible in the uncollapsed tree.
    /// </summary>
    [ItemProperty(false)]
    public bool Visible
    {
        get
        {
            EnsureTreeInfo();
            return _visible;
        }
        set
        {
            if (_visible != value)
            {
                _visible = value;
                OnPropertyChanged(nameof(Visible));
            }
        }
    }

    /// <summary>
    /// Gets a value inidcating whether the item is collapsed or uncollapsed in the tree.
    /// </summary>
    [ItemProperty(false)]
    public bool Collapsed
    {
        get
        {
            EnsureTreeInfo();
            return _collapsed;
        }
        set
        {
            if (_collapsed != value)
            {
                _collapsed = value;
                OnPropertyChanged(nameof(Collapsed));
            }
        }
    }

    /// <summary>
    /// Gets a value inidcating whether the item is the last child node of its parent in the tree.
    /// </summary>
    [ItemProperty(false)]
    public bool LastNode
    {
        get
        {
            EnsureTreeInfo();
            return _lastNode;
        }
        set
        {
            if (_lastNode != value)
            {
                _lastNode = value;
                OnPropertyChanged(nameof(LastNode));
            }
        }
    }

    /// <summary>
    /// Gets a value inidcating whether the item has any child nodes.
    /// </summary>
    [ItemProperty(false)]
    public bool HasChildNodes
    {
        get
        {
            EnsureTreeInfo();
            return _hasChildNodes;
        }
        set
        {
            if (_hasChildNodes != value)
            {
                _hasChildNodes = value;
                OnPropertyChanged(nameof(HasChildNodes));
            }
        }
    }

    /// <summary>
    /// Gets whether true, the filter does not hide any child nodes from being displayed.
    /// </summary>
    [ItemProperty(false)]
    public bool HasFilterSatisfyingChildNodes
    {
        get => _hasFilterSatisfyingChildNodes;
        set => _hasFilterSatisfyingChildNodes = value;
    }

    /// <summary>
    /// Gets the direct child items of the current item.
    /// </summary>
    [ItemProperty(false)]
    public T[] ChildItems => CollectionInternal?.GetChildItems(ID);

    #endregion

    #region IDialEntry Implementation

    /// <summary>
    /// Gets a value indicating whether the current tree entry can be selected based on the parent settings.
    /// </summary>
    [ItemProperty(false)]
    public override bool IsSelectable
    {
        get
        {
            var parentDial = ParentDial;
            if (parentDial is not null)
            {
                switch (parentDial.SelectionMode)
                {
                    case DialSelectionMode.Single:
                        // In single mode only leaves can be picked, because selecting a branch
                        // would cascade to all its children.
                        return !HasChildNodes;

                    case DialSelectionMode.Multi:
                    case DialSelectionMode.MultiWithChildren:
                        return true;

                    case DialSelectionMode.NotDefined:
                    default:
                        return base.IsSelectable;
                }
            }
            else
            {
                return base.IsSelectable;
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the current tree node entry is currently selected.
    /// </summary>
    public override bool IsSelected
    {
        get => base.IsSelected;
        set
        {
            // Returns early when the value does not change, so the cascades below cannot recurse
            // forever through repeated sets to the same value.
            if (!IsSelected.Equals(value))
            {
                // The new value is stored before the cascades run, so an unselected item no
                // longer counts when its parents check for a selected child.
                SetProperty(IsSelectedProperty, value);

                var parentDial = ParentDial;
                if (parentDial is not null && CanWriteProperty(nameof(IsSelected)))
                {
                    switch (parentDial.SelectionMode)
                    {
                        case DialSelectionMode.Single:
                        case DialSelectionMode.Multi:
                        case DialSelectionMode.MultiWithChildren:
                            if (value)
                            {
                                // Single mode keeps at most one selected item per level; the loop
                                // clears the others before the cascades run.
                                if (parentDial.SelectionMode == DialSelectionMode.Single)
                                {
                                    // unselect all other nodes at the same level
                                    foreach (var t in parentDial.Cast<T>().Where(ti => ti.IsSelected && !ReferenceEquals(ti, this) && ti.Level == Level))
                                    {
                                        t.IsSelected = false;
                                    }
                                }

                                // Parents are handled first on select and last on unselect. That
                                // way, the check that no child is still selected sees the children
                                // already cleared.
                                SetParentIsSelected(true);
                                SetChildrenIsSelected(true);
                            }
                            else
                            {
                                SetChildrenIsSelected(false);
                                SetParentIsSelected(false);
                            }

                            break;
                    }
                }
            }
        }
    }

    #endregion

    #region Tree Navigation

    /// <summary>
    /// Sets the fields back to the "not calculated" markers that EnsureTreeInfo looks for; no
    /// change events are raised.
    /// </summary>
    internal void ClearTreeInfo()
    {
        _level = int.MinValue;
        _sort = string.Empty;
        _visible = false;
        _collapsed = false;
        _lastNode = false;
        _hasChildNodes = false;
    }

    internal void RaiseHasFilterSatisfyingChildNodesChanged()
    {
        OnPropertyChanged(nameof(HasFilterSatisfyingChildNodes));
    }

    private void EnsureTreeInfo()
    {
        // When there is no collection the fields keep their defaults, so Level reads int.MinValue.
        if (_level == int.MinValue && Collection is not null)
        {
            Collection.EnsureTreeInfo();
        }
    }

    #endregion

    #region IsSelected Implementation

    /// <summary>
    /// If all the children are selected, selects the current item as well.
    /// If this item is being unselected, it also unselected all its parents.
    /// </summary>
    /// <param name="value">if true, the item is being selected; otherwise it is being unselected.</param>
    protected void SetParentIsSelected(bool value)
    {
        var parent = CollectionInternal?.GetItem(IDParent);
        if (parent is not null)
        {
            var selectParent = false;

            // Selecting a child always selects its parent chain. Unselecting reaches a parent only
            // when none of its selectable descendants are still selected.
            if (value)
            {
                selectParent = true;
            }
            else if (!parent.GetAnySelectableChildIsSelected(true))
            {
                // to unselect, check if none of its children are selected
                selectParent = true;
            }

            if (selectParent)
            {
                // if a parent is selected, recursively select (drill up) parents all the way to the top
                if (parent.IsSelected != value && parent.IsSelectable)
                {
                    // Sets the backing value directly, not IsSelected, so the parent's own cascade
                    // to its children does not run again.
                    parent.IsSelectedInternal = value;
                    parent.OnPropertyChanged(IsSelectedProperty);
                }

                // Recurses even when this parent was left unchanged, so ancestors above a
                // non-selectable parent are still updated.
                parent.SetParentIsSelected(value);
            }
        }
    }

    /// <summary>
    /// If any item is selected, also selects all its children (recursively all the way down).
    /// </summary>
    /// <param name="value">if true, the item is being selected; otherwise it is being unselected.</param>
    protected void SetChildrenIsSelected(bool value)
    {
        var collection = CollectionInternal;
        if (collection is not null)
        {
            foreach (var child in collection.GetChildItems(ID))
            {
                // Non-selectable children are skipped but still recursed into, so selection passes
                // through them to their descendants.
                if (child.IsSelected != value && child.IsSelectable)
                {
                    child.IsSelectedInternal = value;
                    child.OnPropertyChanged(IsSelectedProperty);
                }

                child.SetChildrenIsSelected(value);
            }
        }
    }

    private bool GetAnySelectableChildIsSelected(bool value)
    {
        var isSelected = false;
        var collection = CollectionInternal;
        if (collection is not null)
        {
            // A non-selectable child counts as selected when any selectable item below it is
            // selected.
            isSelected = collection.GetChildItems(ID)
                .Any(ch => (ch.IsSelectable && ch.IsSelected == value) || (!ch.IsSelectable && ch.GetAnySelectableChildIsSelected(value)));
        }

        return isSelected;
    }

    #endregion

    #region ITree Implementation

    /// <summary>
    /// Collapses all the children of the current tree item.
    /// </summary>
    public void Collapse()
    {
        if (!_collapsed)
        {
            NegateCollapsed();
        }
    }

    /// <summary>
    /// Expands all the children of the current tree item.
    /// </summary>
    public void Expand()
    {
        if (_collapsed)
        {
            NegateCollapsed();
        }
    }

    /// <summary>
    /// Expands all the parents until reaches the root tree item.
    /// </summary>
    public void ExpandParents()
    {
        // Assumes the item belongs to a collection; Collection is used without a null check here.
        var parent = Collection.GetItem(IDParent);
        if (parent is not null)
        {
            // Ancestors are expanded from the root down, so each parent is already visible when
            // its children are shown.
            parent.ExpandParents();
            parent.Expand();
        }
    }

    /// <summary>
    /// Collapses or uncollapses the current tree item and al its visible children.
    /// </summary>
    public void NegateCollapsed()
    {
        var newCollapsed = !_collapsed;
        _collapsed = newCollapsed;

        // Only the direct children become visible; the loop goes deeper only into children that
        // are not collapsed, so collapsed sub-branches stay hidden.
        SetVisibility(this, !newCollapsed, newCollapsed);

        // A reset is raised because visibility can change for any number of rows at once.
        CollectionInternal.RaiseCollectionChangedReset();
    }

    private void SetVisibility(TreeBase<T> tree, bool visible, bool collapse)
    {
        foreach (TreeBase<T> child in tree.Collection.GetChildItems(tree.ID))
        {
            // The two parts reduce to "child is not collapsed", so the collapse flag does not
            // change which branches are entered.
            if ((collapse && !child._collapsed) || (!collapse && !child._collapsed))
            {
                SetVisibility(child, visible, collapse);
            }

            child._visible = visible;
        }
    }

    #endregion

    /// <summary>
    /// Updates the ID of the current object and makes the corresponding updates in all the child items, if any.
    /// </summary>
    /// <param name="newID">New ID to be assigned to the current object.</param>
    protected void UpdateIDAndReferences(int newID)
    {
        CollectionInternal.UpdateIDAndReferences((T)this, newID);
    }

    #region ChangeParent

    /// <summary>
    /// Indicates whether the parent of the current item can be changed in the context of the current user.
    /// </summary>
    /// <returns>True, if the operation is allowed; otherwise, false.</returns>
    public virtual bool CanChangeParent()
    {
        return true;
    }

    /// <summary>
    /// Indicates whether the parent of the current item can be changed in the context of the current user.
    /// </summary>
    /// <param name="newParent">New parent object.</param>
    /// <returns>True, if the operation is allowed; otherwise, false.</returns>
    public virtual bool CanChangeParent(T newParent)
    {
        // An item cannot become its own parent.
        if (this == newParent)
        {
            return false;
        }

        var idItem = ID;
        ITree? parent = newParent;
        // Walks up from the new parent to the root; if any ancestor's parent is this item, the
        // move would form a cycle.
        while (parent is not null)
        {
            if (parent.IDParent == idItem)
            {
                return false;
            }

            parent = Collection.GetItem(parent.IDParent);
        }

        return true;
    }

    internal void OnParentChangedInternal(T oldParent, T newParent)
    {
        OnParentChanged(oldParent, newParent);

        // Every descendant is told of the move with the same old and new parent as the moved item.
        foreach (var child in Collection.GetChildItems(ID))
        {
            ((T)child).OnParentChangedInternal(oldParent, newParent);
        }
    }

    /// <summary>
    /// Allows to perform any necessary tasks after the change operation is finished.
    /// </summary>
    /// <param name="oldParent">Old parent object.</param>
    /// <param name="newParent">New parent object.</param>
    protected virtual void OnParentChanged(T oldParent, T newParent)
    {
    }

    #endregion

    #region Constructor, Serialization

    /// <summary>
    /// Creates a new instance of the type.
    /// </summary>
    protected TreeBase()
    {
        // prevent direct creation
    }

    /// <summary>
    /// Initializes a new instance with the data from the specified <paramref name="map"/>.
    /// </summary>
    /// <param name="map"> <see cref="Data.DataMap"/> containing the data of the business object. </param>
    protected TreeBase(Data.DataMap map)
        : base(map)
    {
        // prevent direct creation
    }

    /// <summary>
    /// Initializes a new instance of the business class.
    /// </summary>
    /// <param name="info">The <see cref="SerializationInfo" /> used to retrieve business object's data.</param>
    /// <param name="context">The <see cref="StreamingContext" /> that indicates the source of the serialization stream.</param>
    protected TreeBase(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        // do nothing
    }

    /// <summary>
    /// Applies the data when the serialization process is completed.
    /// </summary>
    protected override void OnDeserialized()
    {
        base.OnDeserialized();

        // The tree fields are not serialized, so they go back to the "not calculated" state and
        // are rebuilt on first read.
        _level = int.MinValue;
        _sort = string.Empty;
        _visible = false;
        _collapsed = false;
        _lastNode = false;
        _hasChildNodes = false;
        _hasFilterSatisfyingChildNodes = true;
    }

    #endregion

    #region Data Update

    internal void UpdateInternal()
    {
        Update();
    }

    /// <summary>
    /// Allows to update the current object state to the underlying data store.
    /// </summary>
    protected virtual void Update()
    {
        // do nothing
    }

    internal void DeleteSelfInternal()
    {
        DeleteSelf();
    }

    /// <summary>
    /// Allows to delete the current object from the underlying data store.
    /// </summary>
    protected virtual void DeleteSelf()
    {
        // do nothing
    }

    bool ITree.CanChangeParent(ITree? newParent)
    {
        return CanChangeParent(newParent as T);
    }

    ITree[]? ITree.ChildItems
    {
        get
        {
            // The null-forgiving operator does not stop a null result; null comes back when the
            // item has no collection.
            return ChildItems!;
        }
    }

    #endregion

}
