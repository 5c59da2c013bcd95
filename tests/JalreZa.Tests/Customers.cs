/*
 * Defines the business objects and criteria that the data portal tests load and save against the
 * customer table. Customer registers its properties with metadata (a key, change-log entries, an
 * int-array converter and a column mapping), checks its name rules, and runs fetch, update and
 * delete by calling named stored procedures from its data portal overrides. CustomerList fetches
 * its rows as Customer children through Customer.GetChild. On save it deletes the removed items
 * and writes the dirty ones, all inside one transaction scope. The static Hooks list records each
 * data portal notification in order so the tests can assert the sequence of calls.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Business.ObjectLogging;
using JalreZa.Data;
using JalreZa.Services;
using JalreZa.Validation;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Tests
{
    /// <summary>
    /// An editable business object written the way the library's own classes are, stored in the
    /// customer table through its functions.
    /// </summary>
    [Serializable]
    public sealed class Customer : BusinessBase<Customer>, ILogChange
    {
        /// <summary>
        /// ID has no setter here, so its value reaches the object only through the base class's
        /// loading of a fetched or saved row.
        /// </summary>
        public static readonly IPropertyInfo<int> IDProperty = RegisterProperty<int>(p => p.ID, new PropertyMetadata.Key());
        public int ID
        {
            get { return GetProperty(IDProperty); }
        }

        /// <summary>
        /// The second argument is the friendly name; AddBusinessRules makes this property required
        /// and limits it to 30 characters.
        /// </summary>
        public static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name, "Customer name", new LogHistory("Customer.Name"));
        public string Name
        {
            get { return GetProperty(NameProperty); }
            set { SetProperty(NameProperty, value); }
        }

        public static readonly IPropertyInfo<string> EmailProperty = RegisterProperty<string>(p => p.Email, new LogHistory("Customer.Email"));
        public string Email
        {
            get { return GetProperty(EmailProperty); }
            set { SetProperty(EmailProperty, value); }
        }

        /// <summary>
        /// Registered with a friendly name, a default of 0m and a LogHistory that passes two more
        /// arguments than the Name and Email entries do.
        /// </summary>
        public static readonly IPropertyInfo<decimal> CreditProperty = RegisterProperty<decimal>(p => p.Credit, "Credit", 0m, new LogHistory("Customer.Credit", null, true));
        public decimal Credit
        {
            get { return GetProperty(CreditProperty); }
            set { SetProperty(CreditProperty, value); }
        }

        /// <summary>
        /// The fetch, insert and update metadata share one ListConverter&lt;int&gt;, so the int
        /// array is read and written with the same conversion; the tests store {3, 4} as the column
        /// text "3,4" and read "1,2" back as {1, 2}.
        /// </summary>
        private static readonly PropertyMetadata.Fetch TagsFetch = new PropertyMetadata.Fetch { Converter = ListConverter<int>.Instance };
        private static readonly PropertyMetadata.Insert TagsInsert = new PropertyMetadata.Insert { Converter = ListConverter<int>.Instance };
        private static readonly PropertyMetadata.Update TagsUpdate = new PropertyMetadata.Update { Converter = ListConverter<int>.Instance };
        public static readonly IPropertyInfo<int[]> TagsProperty = RegisterProperty<int[]>(p => p.Tags, TagsFetch, TagsInsert, TagsUpdate);
        public int[] Tags
        {
            get { return GetProperty(TagsProperty); }
            set { SetProperty(TagsProperty, value); }
        }

        /// <summary>
        /// A remark, stored in the remark column, that does not make the customer dirty.
        /// </summary>
        public static readonly IPropertyInfo<string> NoteProperty = RegisterProperty<string>(p => p.Note, new PropertyMetadata.TrackStatus(false), new PropertyMetadata.Mapping("remark"));
        public string Note
        {
            get { return GetProperty(NoteProperty); }
            set { SetProperty(NoteProperty, value); }
        }

        public static readonly IPropertyInfo<Address> AddressProperty = RegisterProperty<Address>(p => p.Address);
        public Address Address
        {
            get { return GetProperty(AddressProperty); }
            set { SetProperty(AddressProperty, value); }
        }

        /// <summary>
        /// Not part of the serialized state; internal so CustomerList.AddLogged can overwrite it
        /// with the list's log type.
        /// </summary>
        [NonSerialized]
        internal LogType _logType = LogType.Single;

        public LogType LogType => _logType;

        /// <summary>
        /// A failing save for the tests: the next update throws after the row is written.
        /// </summary>
        [NonSerialized]
        public bool FailOnSave;

        /// <summary>
        /// Both rules target NameProperty, so an empty name or one longer than 30 characters makes
        /// the customer invalid.
        /// </summary>
        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(NameProperty));
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(NameProperty, 30));
        }

        public static Customer New()
        {
            return new Customer();
        }

        /// <summary>
        /// Goes through the data portal, which ends in DataPortalFetch; for a missing ID the tests
        /// expect a DataPortalException whose inner AvalancheException has ErrorCode "NotFound".
        /// </summary>
        public static Customer Get(int id)
        {
            return DataPortal.Fetch<Customer>(new CustomerCriteria(id));
        }

        public static Task<Customer> GetAsync(int id)
        {
            return DataPortal.FetchAsync<Customer>(new CustomerCriteria(id));
        }

        /// <summary>
        /// Calls TryFetch directly on a fresh instance instead of using the data portal, and
        /// returns false for a missing row rather than throwing; the out parameter is assigned even
        /// when the result is false.
        /// </summary>
        public static bool TryGet(int id, out Customer customer)
        {
            customer = new Customer();
            return customer.TryFetch("pcustomer_s", new CustomerCriteria(id));
        }

        /// <summary>
        /// Builds an item from a row the list has already read, then MarkOld so the item counts as
        /// existing and not new.
        /// </summary>
        internal static Customer GetChild(DataMap map)
        {
            var customer = new Customer();
            customer.FetchValues(map);
            customer.MarkOld();
            return customer;
        }

        /// <summary>
        /// Uses the same procedure as DataPortalUpdate but ignores FailOnSave; MarkOld afterwards
        /// lets the list report IsDirty false once every child is written.
        /// </summary>
        internal void SaveChild()
        {
            Update("pcustomer_save");
            MarkOld();
        }

        /// <summary>
        /// The delete procedure receives only the ID, resolved through the IPersister service.
        /// </summary>
        internal void DeleteChild()
        {
            ServiceProvider.GetService<IPersister>().Execute("pcustomer_d", new DataMap { { "ID", ID } });
        }

        /// <summary>
        /// What the data portal told the object, in order.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Hooks = new System.Collections.Generic.List<string>();

        protected override void OnDataPortalInvoke(Transport.DataPortalEventArgs e)
        {
            // Hooks is a shared static list and the portal can call these methods from a BeginSave
            // worker, so every write takes the lock.
            lock (Hooks)
                Hooks.Add("invoke:" + e.Operation);
        }

        protected override void OnDataPortalInvokeComplete(Transport.DataPortalEventArgs e)
        {
            lock (Hooks)
                Hooks.Add("complete:" + e.Operation);
        }

        protected override void OnDataPortalException(Transport.DataPortalEventArgs e, Exception ex)
        {
            lock (Hooks)
                Hooks.Add("exception:" + e.Operation + ":" + ex.Message);
        }

        /// <summary>
        /// MarkOld must follow the fetch, otherwise a fetched customer would still count as new and
        /// the next save would insert it.
        /// </summary>
        protected override void DataPortalFetch(object criteria)
        {
            Fetch("pcustomer_s", (ICriteria)criteria);
            MarkOld();
        }

        /// <summary>
        /// The row is written before FailOnSave is checked, so a failing save still changes the
        /// table, and MarkOld is skipped; the exception shows up in Hooks as "exception:Update:Save
        /// failed.".
        /// </summary>
        protected override void DataPortalUpdate()
        {
            Update("pcustomer_save");
            if (FailOnSave)
                throw new InvalidOperationException("Save failed.");
            MarkOld();
        }

        /// <summary>
        /// After the row is deleted, MarkNew makes the object count as unsaved again.
        /// </summary>
        protected override void DataPortalDeleteSelf()
        {
            DeleteChild();
            MarkNew();
        }

        /// <summary>
        /// The private constructor forces callers through New, Get, TryGet or GetChild.
        /// </summary>
        private Customer()
        {
        }

        private Customer(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class Address : BusinessBase<Address>
    {
        public static readonly IPropertyInfo<string> StreetProperty = RegisterProperty<string>(p => p.Street);
        public string Street
        {
            get { return GetProperty(StreetProperty); }
            set { SetProperty(StreetProperty, value); }
        }

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(StreetProperty));
        }

        /// <summary>
        /// Resolves the code through GetContainerDial; the tests show the result follows a
        /// DialContainer set on the parent customer, and the global dial otherwise.
        /// </summary>
        public Tools.IDial Lookup(string code)
        {
            return GetContainerDial(code);
        }

        /// <summary>
        /// Street is set with LoadProperty rather than the setter, CheckRules evaluates the
        /// required-street rule explicitly, and MarkOld makes the address count as existing.
        /// </summary>
        public static Address New(string street)
        {
            var address = new Address();
            address.LoadProperty(StreetProperty, street);
            address.CheckRules();
            address.MarkOld();
            return address;
        }

        private Address()
        {
        }

        private Address(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Carries the customer ID to DataPortalFetch; the setter is private, so only the constructor
    /// sets it.
    /// </summary>
    [Serializable]
    public sealed class CustomerCriteria : CriteriaBase<CustomerCriteria>
    {
        public static readonly IPropertyInfo<int> IDProperty = RegisterProperty<int>(p => p.ID);
        public int ID
        {
            get { return ReadProperty(IDProperty); }
            private set { LoadProperty(IDProperty, value); }
        }

        public CustomerCriteria(int id)
        {
            ID = id;
        }

        private CustomerCriteria(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Carries the name prefix that CustomerList.Get passes to the list procedure.
    /// </summary>
    [Serializable]
    public sealed class NameCriteria : CriteriaBase<NameCriteria>
    {
        public static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name);
        public string Name
        {
            get { return ReadProperty(NameProperty); }
            private set { LoadProperty(NameProperty, value); }
        }

        public NameCriteria(string name)
        {
            Name = name;
        }

        private NameCriteria(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// An editable list of customers; saving it deletes the removed ones and writes the changed
    /// ones inside one transaction.
    /// </summary>
    [Serializable]
    public sealed class CustomerList : BusinessListBase<CustomerList, Customer>, ILogChange
    {
        /// <summary>
        /// Defaults to ConstrainedCollection; New can choose another type, and AddLogged copies it
        /// onto each item it adds.
        /// </summary>
        [NonSerialized]
        private LogType _logType = LogType.ConstrainedCollection;

        public LogType LogType => _logType;

        public static CustomerList New(LogType logType = LogType.ConstrainedCollection)
        {
            return new CustomerList { _logType = logType };
        }

        /// <summary>
        /// Adds the customer as an item logged the way the list is.
        /// </summary>
        public void AddLogged(Customer customer)
        {
            // The item's log type is set before Add, so the item carries the list's value at the
            // time it is added.
            customer._logType = _logType;
            Add(customer);
        }

        public static CustomerList Get(string namePrefix)
        {
            return DataPortal.Fetch<CustomerList>(new NameCriteria(namePrefix));
        }

        /// <summary>
        /// Customer.GetChild is passed as the row factory, so every item is built from its row and
        /// marked old.
        /// </summary>
        protected override void DataPortalFetch(object criteria)
        {
            Fetch("pcustomer_list", (ICriteria)criteria, Customer.GetChild);
        }

        protected override void DataPortalUpdate()
        {
            // Complete is called only after all deletes and saves succeed; if any of them throws,
            // the scope is disposed without being completed.
            using (var scope = ServiceProvider.GetService<ITransactionScopeFactory>().Create())
            {
                // Removed items that were never saved have no row, so only items that are not new
                // are deleted.
                foreach (var child in DeletedList)
                    if (!child.IsNew)
                        child.DeleteChild();
                // Clearing the deleted list keeps a later save from deleting the same rows again.
                DeletedList.Clear();
                // Only dirty children are written; unchanged fetched items are skipped.
                foreach (var child in this)
                    if (child.IsDirty)
                        child.SaveChild();
                scope.Complete();
            }
        }

        private CustomerList()
        {
        }

        private CustomerList(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
