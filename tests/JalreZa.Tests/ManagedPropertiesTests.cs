/*
 * Tests the managed property and state tracking of business objects and lists: dirty and valid
 * flags, loaded versus set values, parent and child state, deleted items, read-only lists,
 * asynchronous property loading, lookup by name, and registration order. Most tests use the
 * Customer, Address and CustomerList types. Profile loads its Rating through LoadPropertyAsync
 * from a TaskCompletionSource that the test completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using Xunit;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Tests
{
    public class ManagedPropertiesTests
    {
        public ManagedPropertiesTests()
        {
            TestHost.Ensure();
        }

        [Fact]
        public void EditableObjectTracksItsState()
        {
            var customer = Customer.New();
            Assert.Equal(0m, customer.Credit);
            Assert.Equal(string.Empty, customer.Name);
            Assert.True(customer.IsNew);
            // A new customer starts with defaults; running the rules on those defaults makes it
            // invalid and therefore not savable.
            customer.CheckRules();
            Assert.False(customer.IsValid);
            Assert.False(customer.IsSavable);

            var changed = new List<string>();
            customer.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            customer.Name = "Ada";
            Assert.Contains("Name", changed);
            Assert.True(customer.IsDirty && customer.IsSelfDirty && customer.IsValid && customer.IsSavable);
            // Besides the object-level flags, the individual Name field is marked dirty.
            Assert.True(((IManagedProperties)customer).IsFieldDirty(Customer.NameProperty));
        }

        [Fact]
        public void LoadAndOptOutPropertiesLeaveTheObjectClean()
        {
            // GetChild fills Name from the data map through its fetch mapping. Loaded values do
            // not mark the object dirty.
            var customer = Customer.GetChild(new Data.DataMap { { new Data.DataMapping(Customer.NameProperty, PropertyMetadata.Fetch.Default), "Bob" } });
            Assert.False(customer.IsDirty);
            Assert.Equal("Bob", customer.Name);

            var changed = new List<string>();
            customer.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Setting Note raises PropertyChanged but leaves IsDirty false, unlike setting Name
            // afterwards.
            customer.Note = "remark";
            Assert.Equal("remark", customer.Note);
            Assert.Contains("Note", changed);
            Assert.False(customer.IsDirty);

            customer.Name = "Bobby";
            Assert.True(customer.IsDirty);
        }

        [Fact]
        public void ParentFollowsItsChild()
        {
            var customer = Customer.GetChild(new Data.DataMap());
            customer.Address = Address.New("Main street 1");
            customer.Name = "Cid";
            ((Data.IPersistableObject)customer).MarkOld();
            Assert.False(customer.IsDirty);
            Assert.True(customer.IsValid);

            // An empty street makes the child dirty and invalid. The parent reports this through
            // IsDirty and IsValid while its own self flags stay clean and valid.
            customer.Address.Street = "";
            Assert.True(customer.IsDirty);
            Assert.False(customer.IsSelfDirty);
            Assert.False(customer.IsValid);
            Assert.True(customer.IsSelfValid);

            customer.Address.Street = "Side street 2";
            Assert.True(customer.IsValid);
        }

        [Fact]
        public void EditableListTracksAddedAndRemovedChildren()
        {
            var list = CustomerList.New();
            Assert.False(list.IsDirty);

            var first = Customer.GetChild(new Data.DataMap());
            var second = Customer.New();
            second.Name = "New one";
            list.Add(first);
            list.Add(second);
            Assert.True(list.IsDirty);
            Assert.True(((IChild)second).GetParent() == list);

            list.Remove(second);
            // After only the new item is removed, the list is not dirty. After the fetched item is
            // removed, the list is dirty and that item is marked deleted.
            Assert.False(list.IsDirty);
            list.Remove(first);
            Assert.True(list.IsDirty);
            Assert.True(first.IsDeleted);
            // The deleted list holds both removed items in removal order, including the new one.
            Assert.Equal(new[] { second, first }, ((IEditableBusinessObjectList)list).GetDeletedList().Cast<Customer>());

            list.IsReadOnly = true;
            // A read-only list refuses Add with a SecurityException.
            Assert.Throws<System.Security.SecurityException>(() => list.Add(Customer.New()));
        }

        [Fact]
        public async Task PropertyLoadsAsynchronously()
        {
            var profile = Profile.New();
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
            // thread that raises PropertyChanged.
            var loaded = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            profile.PropertyChanged += (s, e) => { if (e.PropertyName == "Rating") loaded.TrySetResult(profile.Rating); };

            // The first read starts the load and returns the empty default. While the load runs,
            // the object is busy and therefore not savable.
            Assert.Equal(string.Empty, profile.Rating);
            Assert.True(profile.IsBusy);
            Assert.False(profile.IsSavable);

            // Completing Source finishes the load, which sets Rating and raises PropertyChanged.
            // WaitAsync limits the wait to ten seconds.
            profile.Source.SetResult("AAA");
            Assert.Equal("AAA", await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(profile.IsBusy);
            Assert.Equal("AAA", profile.Rating);
        }

        [Fact]
        public void PropertiesAreFoundByName()
        {
            // Name has a friendly name, and Email falls back to its own name. A dotted path
            // resolves through the Address child. An unknown name is returned as given, while
            // FindPropertyByName returns null for it.
            Assert.Equal("Customer name", FriendlyNameHelper.GetFriendlyName(typeof(Customer), "Name"));
            Assert.Equal("Email", FriendlyNameHelper.GetFriendlyName(typeof(Customer), "Email"));
            Assert.Equal("Street", FriendlyNameHelper.GetFriendlyName(typeof(Customer), "Address.Street"));
            Assert.Equal("Unknown", FriendlyNameHelper.GetFriendlyName(typeof(Customer), "Unknown"));
            Assert.Null(FieldDataManager.FindPropertyByName(typeof(Customer), "Unknown"));
            Assert.Equal("Credit", Customer.New().GetFriendlyName("Credit"));

            IManagedProperties customer = Customer.New();
            // A new customer has no managed fields yet. LoadProperty creates the Name field only,
            // and the registered Address property is listed even though it was never loaded.
            Assert.False(customer.HasManagedProperties);
            customer.LoadProperty(Customer.NameProperty, "Dee");
            Assert.True(customer.FieldExists(Customer.NameProperty));
            Assert.False(customer.FieldExists(Customer.EmailProperty));
            Assert.Equal("Dee", customer.ReadProperty(Customer.NameProperty));
            Assert.Contains(Customer.AddressProperty, customer.GetManagedProperties());
        }

        [Fact]
        public void BaseTypePropertiesComeFirstAndKeepTheirPlace()
        {
            var properties = FieldDataManager.GetRegisteredProperties(typeof(Tools.ToolDialEntry));
            // Properties of the base type come first in their declared order, the derived type's
            // LoadSQL comes after them, and each Index equals the property's position in the
            // array.
            Assert.Equal(new[] { "ID", "Code", "Name", "Icon", "IsSelected", "IsSelectable" }, properties.Take(6).Select(i => i.Name));
            Assert.Contains(properties, i => i.Name == "LoadSQL");
            Assert.All(properties, i => Assert.Equal(Array.IndexOf(properties, i), i.Index));
        }

        [Fact]
        public void AnUnregisteredPropertyIsRefused()
        {
            // This property has the same name as Address.Street but is not registered on Customer,
            // so reading it through the customer throws.
            var foreign = new PropertyInfo<string>("Street");
            IManagedProperties customer = Customer.New();
            Assert.Throws<InvalidOperationException>(() => customer.ReadProperty(foreign));
        }
    }

    /// <summary>
    /// An object whose Rating loads asynchronously from Source.
    /// </summary>
    [Serializable]
    public sealed class Profile : BusinessBase<Profile>
    {
        public static readonly IPropertyInfo<string> RatingProperty = RegisterProperty<string>(p => p.Rating);
        public string Rating
        {
            get
            {
                // Each read checks ShouldLoadPropertyAsync; the load starts from Source.Task when
                // that check allows it.
                if (ShouldLoadPropertyAsync(RatingProperty))
                    LoadPropertyAsync(RatingProperty, () => Source.Task);
                // Returns the current value, which stays empty until Source completes and the load
                // stores its result.
                return GetProperty(RatingProperty);
            }
        }

        /// <summary>
        /// NonSerialized, so the source is not written with the object's serialized data.
        /// </summary>
        [NonSerialized]
        public TaskCompletionSource<string> Source = new TaskCompletionSource<string>();

        public static Profile New()
        {
            return new Profile();
        }

        private Profile()
        {
        }

        private Profile(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
