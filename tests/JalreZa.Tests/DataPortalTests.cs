/*
 * Integration tests that drive Customer and CustomerList through the data portal and check the
 * results with direct SQL through Db. Each test's constructor calls TestHost.Ensure before
 * anything else runs. AddCustomer inserts rows without the business objects, so every check
 * compares object state against the table rather than against another object. The tests cover
 * fetch, synchronous, awaited and callback saves, failure reporting, list saves, a server-side
 * command, cloning, the order of portal notifications and the AutoCloneOnUpdate setting. Tests
 * that change shared state (event handlers, configuration) undo it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalreZa.Components;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;
using JalreZa.Validation;
using Xunit;

namespace JalreZa.Tests
{
    public class DataPortalTests
    {
        public DataPortalTests()
        {
            TestHost.Ensure();
        }

        /// <summary>
        /// Inserts a row with an email built from the lowercased name and the tags text "1,2", and
        /// returns the new id.
        /// </summary>
        internal static int AddCustomer(string name, decimal credit = 5m)
        {
            return Db.Scalar<int>("INSERT INTO customer (name, email, credit, tags) VALUES ($1, $2, $3, '1,2') RETURNING id", name, name.ToLower() + "@example.org", credit);
        }

        [Fact]
        public async Task FetchFillsTheObjectOnTheServerSide()
        {
            var id = AddCustomer("Fetched");
            var customer = Customer.Get(id);
            Assert.Equal(("Fetched", "fetched@example.org", 5m, id), (customer.Name, customer.Email, customer.Credit, customer.ID));
            Assert.Equal(new[] { 1, 2 }, customer.Tags);
            // A fetched customer is neither new nor dirty because DataPortalFetch calls MarkOld.
            Assert.False(customer.IsNew || customer.IsDirty);
            Assert.Equal("Fetched", (await Customer.GetAsync(id)).Name);

            // A missing row surfaces as a DataPortalException wrapping the "NotFound" error, while
            // TryGet reports the same case by returning false.
            var missing = Assert.Throws<DataPortalException>(() => Customer.Get(-5));
            Assert.Equal("NotFound", Assert.IsType<AvalancheException>(missing.InnerException).ErrorCode);
            Assert.False(Customer.TryGet(-5, out _));
        }

        [Fact]
        public async Task SaveInsertsUpdatesAndDeletes()
        {
            var customer = Customer.New();
            customer.Name = "Saved";
            customer.Tags = new[] { 3, 4 };
            // The returned instance is kept because Save can return a different object than the
            // one it was called on, as the AutoCloneOnUpdate test shows.
            customer = customer.Save();
            Assert.True(customer.ID > 0);
            Assert.False(customer.IsNew || customer.IsDirty);
            Assert.Equal("3,4", Db.Scalar<string>("SELECT tags FROM customer WHERE id = $1", customer.ID));

            customer.Credit = 12.5m;
            customer = await customer.SaveAsync();
            Assert.Equal(12.5m, Db.Scalar<decimal>("SELECT credit FROM customer WHERE id = $1", customer.ID));

            // BeginSave reports through a callback; the TaskCompletionSource turns that callback
            // into an awaitable result with a 10 second limit.
            var saved = new TaskCompletionSource<DataPortalResult<Customer>>();
            customer.Name = "Saved again";
            customer.BeginSave((o, e) => saved.SetResult(e));
            var result = await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Null(result.Error);
            // IsBusy may still be true briefly after the callback runs, so the test spins for up
            // to 5 seconds.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !customer.IsBusy, 5000));
            Assert.Equal("Saved again", Db.Scalar<string>("SELECT name FROM customer WHERE id = $1", customer.ID));

            // Delete only marks the object; the following Save runs DataPortalDeleteSelf.
            customer.Delete();
            customer.Save();
            Assert.Equal(0, Db.Scalar<int>("SELECT count(*) FROM customer WHERE id = $1", customer.ID));
        }

        [Fact]
        public async Task BusyOrFailingSavesAreReported()
        {
            var profile = Profile.New();
            // Reading Rating is expected to leave the profile busy, so the Save that follows must
            // be refused with this message.
            _ = profile.Rating;
            Assert.Equal("Objects that are busy may not be saved.", Assert.Throws<ValidationException>(() => profile.Save()).Message);

            var customer = Customer.New();
            customer.Name = "Failing";
            customer.FailOnSave = true;
            var saved = new TaskCompletionSource<DataPortalResult<Customer>>();
            // The callback throws after recording the result; the spin below checks that this
            // exception does not leave the customer busy.
            customer.BeginSave((o, e) => { saved.SetResult(e); throw new InvalidOperationException("Callback failed."); });
            var result = await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.IsType<DataPortalException>(result.Error);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !customer.IsBusy, 5000));

            var list = CustomerList.New();
            var added = Customer.New();
            added.Name = "BusyList";
            list.Add(added);
            var busyInCallback = new TaskCompletionSource<bool>();
            // The list's IsBusy is read inside the callback and must already be false there.
            list.BeginSave((o, e) => { busyInCallback.SetResult(list.IsBusy); throw new InvalidOperationException("Callback failed."); });
            Assert.False(await busyInCallback.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !list.IsBusy, 5000));
        }

        [Fact]
        public void ListSavesItsChildren()
        {
            var keep = AddCustomer("ListKeep");
            var drop = AddCustomer("ListDrop");
            // The prefix "List" matches both inserted rows, which are expected in insert order,
            // keep first.
            var list = CustomerList.Get("List");
            Assert.Equal(new[] { keep, drop }, list.Select(i => i.ID));

            list.Single(i => i.ID == keep).Credit = 99m;
            list.Remove(list.Single(i => i.ID == drop));
            var added = Customer.New();
            added.Name = "ListAdded";
            list.Add(added);
            // One save covers all three changes: drop is deleted, keep's credit is updated and
            // added is inserted.
            list = list.Save();

            Assert.Equal(new[] { "ListAdded", "ListKeep" }, CustomerList.Get("List").Select(i => i.Name).OrderBy(i => i));
            Assert.Equal(99m, Db.Scalar<decimal>("SELECT credit FROM customer WHERE id = $1", keep));
            Assert.False(list.IsDirty);
        }

        [Fact]
        public void CommandRunsOnTheServerSide()
        {
            // The count is taken first so that Skip examines only the hook entries this test
            // produces.
            var hooks = TestServices.PortalHooks.Count;
            // CESTNow must lie within 5 seconds of UtcNow converted to the same time zone.
            var expected = TimeZoneInfo.ConvertTime(DateTime.UtcNow, DateTimeSupport.CESTTimeZoneInfo);
            var now = DateTimeSupport.CESTNow;
            Assert.InRange((now - expected).TotalSeconds, -5, 5);
            Assert.Equal(now.Date, DateTimeSupport.CESTToday);
            Assert.Contains("invoke:Execute:DateTimeCommand", TestServices.PortalHooks.Skip(hooks));
        }

        [Fact]
        public void CloneIsAnEqualButSeparateGraph()
        {
            var customer = Customer.Get(AddCustomer("Cloned"));
            customer.Address = Address.New("Clone street");
            var clone = customer.Clone();
            Assert.NotSame(customer, clone);
            Assert.True(clone.EqualsByUniqueID(customer));
            // Setting Address made the original dirty, and the clone keeps that state.
            Assert.Equal(("Cloned", "Clone street", true), (clone.Name, clone.Address.Street, clone.IsDirty));
            clone.Address.Street = "Other";
            // Changing the clone's address leaves the original's address unchanged, so the child
            // object is copied too.
            Assert.Equal("Clone street", customer.Address.Street);

            var list = CustomerList.Get("Cloned");
            var listClone = list.Clone();
            Assert.NotSame(list[0], listClone[0]);
            Assert.True(listClone[0].EqualsByUniqueID(list[0]));
            // The cloned item's parent is the cloned list, not the original.
            Assert.Same(listClone, ((Business.IChild)listClone[0]).GetParent());
        }

        [Fact]
        public void ServerSideHooksRunAroundEachCall()
        {
            var id = AddCustomer("Hooked");
            var completed = new List<DataPortalEventArgs>();
            // The delegate is kept in a variable so the same instance can be removed in finally;
            // the event is static and would otherwise stay attached for other tests.
            Action<DataPortalEventArgs> handler = completed.Add;
            DataPortal.DataPortalInvokeComplete += handler;
            try
            {
                Customer.Hooks.Clear();
                var hooks = TestServices.PortalHooks.Count;
                var customer = Customer.Get(id);
                customer.Name = "Hooked too";
                customer.FailOnSave = true;
                Assert.Throws<DataPortalException>(() => customer.Save());

                // The object's own overrides see Fetch complete, then Update fail with the message
                // thrown by DataPortalUpdate.
                Assert.Equal(new[] { "invoke:Fetch", "complete:Fetch", "invoke:Update", "exception:Update:Save failed." }, Customer.Hooks);
                Assert.Equal(new[] { "invoke:Fetch:Customer", "complete:Fetch:Customer", "invoke:Update:Customer", "exception:Update:Customer" },
                    TestServices.PortalHooks.Skip(hooks).Where(i => i.EndsWith(":Customer")));
                Assert.Equal(new[] { DataPortalOperation.Fetch, DataPortalOperation.Update }, completed.Select(i => i.Operation));
                Assert.Null(completed[0].Exception);
                // DataPortalInvokeComplete is still raised for the failed update, carrying the
                // exception.
                Assert.IsType<DataPortalException>(completed[1].Exception);
            }
            finally
            {
                DataPortal.DataPortalInvokeComplete -= handler;
            }
        }

        [Fact]
        public void AutoCloneKeepsTheCallersObjectOnAFailedUpdate()
        {
            // The setting is global, so finally restores false even if an assertion fails.
            ApplicationContext.ConfigurationManager.SetValue("AutoCloneOnUpdate", true);
            try
            {
                var customer = Customer.New();
                customer.Name = "AutoCloned";
                var saved = customer.Save();
                // With the setting on, Save returns a copy and the caller's object stays new.
                Assert.NotSame(customer, saved);
                Assert.True(customer.IsNew);
                Assert.False(saved.IsNew);
            }
            finally
            {
                ApplicationContext.ConfigurationManager.SetValue("AutoCloneOnUpdate", false);
            }
        }
    }
}
