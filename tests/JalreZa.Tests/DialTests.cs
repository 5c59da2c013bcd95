/*
 * Exercises dials registered in the tooldial registry: loading by SQL or procedure, filling
 * session placeholders, caching and expiry, filtering, fetching over the HTTP host, preloading,
 * trees, the activity log, culture lookup and dial containers. The constructor seeds lookup tables
 * and registry rows once per process under a lock, then drops the cached "Dial" entry, which the
 * tests also drop after each registry change so the next lookup reads the registry again.
 * ColorEntry and ColorDial show an application's own dial class, and TestNode and TestTree an
 * application tree that saves its own rows. Codes flattens a dial to its entry codes for compact
 * assertions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Caching;
using JalreZa.Components;
using JalreZa.Data;
using JalreZa.Security;
using JalreZa.Services;
using JalreZa.Tools;
using JalreZa.Transport.Client;
using Xunit;

namespace JalreZa.Tests
{
    public class DialTests : IClassFixture<PortalHostFixture>
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the static flag and lock keep the seed
        /// inserts from running twice.
        /// </summary>
        private static readonly object _seedLock = new object();
        private static bool _seeded;
        private readonly PortalHostFixture _host;

        public DialTests(PortalHostFixture host)
        {
            TestHost.Ensure();
            _host = host;
            lock (_seedLock)
            {
                if (_seeded)
                    return;
                _seeded = true;
                Db.Execute("INSERT INTO color (id, code, name, hex) VALUES (1, 'R', 'Red', '#f00'), (2, 'G', 'Green', '#0f0'), (3, 'B', 'Blue', '#00f')");
                Db.Execute("INSERT INTO treenode (id, idparent, code, name) VALUES (1, NULL, 'A', 'A'), (2, 1, 'A1', 'A1'), (3, 1, 'A2', 'A2'), (4, 2, 'A1a', 'A1a'), (5, NULL, 'B', 'B')");
                Db.Execute("INSERT INTO languagex (id, code, name) VALUES (1, 'CS', 'Czech'), (2, 'DE', 'German')");
                Db.Execute("INSERT INTO countryx (id, code, name) VALUES (1, 'CZ', 'Czechia'), (2, 'AT', 'Austria')");
                // The full type name is the class each registry row names; AppColors and Tree name
                // application classes instead.
                var dial = typeof(Dial).FullName;
                Db.AddDial("Colors", dial, "SELECT * FROM color WHERE iduser IS NULL ORDER BY id");
                Db.AddDial("ColorsProc", dial, "pcolor_s", "PROC");
                // [@IDUser@] is filled from the logged-in user, as the MyColors test shows by
                // getting different rows for two users.
                Db.AddDial("MyColors", dial, "SELECT * FROM color WHERE iduser = [@IDUser@] ORDER BY id");
                Db.AddDial("SharedColors", dial, "SELECT * FROM color WHERE iduser = [@IDUser@] OR name = 'Shared with ' || [@IDUser@] ORDER BY id");
                Db.AddDial("AppColors", typeof(ColorDial).FullName, "SELECT * FROM color ORDER BY id");
                Db.AddDial("Expiring", dial, "SELECT * FROM color WHERE id >= 100 ORDER BY id");
                // clientCache makes the dial go through the application's solid cache, which the
                // SolidCache test checks.
                Db.AddDial("Solid", dial, "SELECT * FROM color WHERE iduser IS NULL ORDER BY id", clientCache: true);
                // Both preload rows are marked, but PreloadDials loads only the one without a
                // placeholder.
                Db.AddDial("PreloadPlain", dial, "SELECT * FROM color WHERE iduser IS NULL", preload: true);
                Db.AddDial("PreloadParam", dial, "SELECT * FROM color WHERE iduser = [@IDUser@]", preload: true);
                Db.AddDial("Tree", typeof(TestTree).FullName, "SELECT * FROM treenode ORDER BY id");
                Db.AddDial("LanguageX", dial, "SELECT * FROM languagex ORDER BY id");
                Db.AddDial("CountryX", dial, "SELECT * FROM countryx ORDER BY id");
                DialCache.RemoveDial("Dial");
            }
        }

        /// <summary>
        /// Joins entry codes with commas; an entry without a code adds an empty item, so R, B and a
        /// blank entry give "R,B,".
        /// </summary>
        private static string Codes(object dial) => string.Join(",", ((IDial)dial).Cast<IDialEntry>().Select(i => i.Code));

        [Fact]
        public async Task DialsOfEachKindLoadFromTheRegistry()
        {
            var colors = ToolSupport.GetDial("Colors");
            Assert.Equal("Colors", colors.Code);
            // Entries are found by index, by code, by a named field value, and by display text;
            // "red" finding code "R" shows that last lookup ignores case.
            Assert.Equal(("Red", "G", "Blue", "R"), (colors[0].DisplayText, colors["G"].Value, colors.GetEntry("ID", 3).DisplayText, colors.GetEntry("red").Code));
            Assert.Equal("R,G,B", Codes(await ToolSupport.GetDialAsync("ColorsProc")));

            var app = (ColorDial)ToolSupport.GetDial("AppColors");
            Assert.Equal("#0f0", app["G"].Hex);
            Assert.Equal("#00f", ((ColorEntry)app.GetEntry("Hex", "#00f")).Hex);
            Assert.Equal(new[] { "Colors", "ColorsProc" }, ToolSupport.GetDials("Colors", "ColorsProc").Keys.OrderBy(i => i));

            Assert.Equal("Dial NoSuchDial not found.", Assert.ThrowsAny<Exception>(() => ToolSupport.GetDial("NoSuchDial")).Message);
        }

        [Fact]
        public void SessionValuesFillPlaceholdersAndKeyTheCache()
        {
            var ada = Db.AddUser("dial-ada", "pw");
            var bob = Db.AddUser("dial-bob", "pw");
            Db.Execute("INSERT INTO color (id, code, name, iduser) VALUES (10, 'A', 'Ada''s', $1), (11, 'O', 'Bob''s', $2)", ada, bob);

            Assert.True(Principal.Login("dial-ada", "pw"));
            var adas = ToolSupport.GetDial("MyColors");
            Assert.Equal("A", Codes(adas));
            // The same instance comes back for the same user, so the cache is keyed by the filled
            // placeholder values.
            Assert.Same(adas, ToolSupport.GetDial("MyColors"));
            Assert.True(Principal.Login("dial-bob", "pw"));
            Assert.Equal("O", Codes(ToolSupport.GetDial("MyColors")));
            // After two users, MyColors has two cache entries, one per parameter set.
            Assert.Equal(2, DialCache.GetDialCodesAndParameters()["MyColors"].Length);

            DialCache.RemoveDial("MyColors");
            Assert.DoesNotContain("MyColors", DialCache.GetDialCodes());
            ToolSupport.GetDial("Colors");
            DialCache.ClearDials();
            Assert.Equal(0, DialCache.DialsCount);
        }

        [Fact]
        public void APlaceholderNamedTwiceIsFilledEachTime()
        {
            var id = Db.AddUser("dial-twice", "pw");
            Db.Execute("INSERT INTO color (id, code, name, iduser) VALUES (20, 'T', 'Mine', $1), (21, 'S', 'Shared with ' || $1, -1)", id);
            Assert.True(Principal.Login("dial-twice", "pw"));
            Assert.Equal("T,S", Codes(ToolSupport.GetDial("SharedColors")));
            // A placeholder named twice yields one parameter key, yet both places in the SQL are
            // filled, giving T and S.
            Assert.Equal(new[] { "IDUser" }, ParameterSupport.GetParameters("[@IDUser@] [@IDUser@]").Keys);
        }

        [Fact]
        public void RegistryTimestampExpiresACachedDial()
        {
            Db.Execute("INSERT INTO color (id, code, name, iduser) VALUES (100, 'X', 'First', -1)");
            var cached = ToolSupport.GetDial("Expiring");
            Db.Execute("INSERT INTO color (id, code, name, iduser) VALUES (101, 'Y', 'Second', -1)");
            // A row added after the first load is not visible while the cached dial stays valid.
            Assert.Same(cached, ToolSupport.GetDial("Expiring"));

            // Moving the registry timestamp and dropping the cached registry makes the next lookup
            // reload, now returning both rows.
            Db.Execute("UPDATE tooldial SET timestamp = timestamp + interval '1 hour' WHERE code = 'Expiring'");
            DialCache.RemoveDial("Dial");
            Assert.Equal("X,Y", Codes(ToolSupport.GetDial("Expiring")));
        }

        [Fact]
        public void SolidCacheServesDialsKeptByTheApplication()
        {
            var solid = ToolSupport.GetDial("Solid");
            // The solid cache key begins with the dial code and a bar.
            Assert.Contains(TestServices.SolidDialCache.Stored.Keys, i => i.StartsWith("Solid|"));
            DialCache.ClearDials();
            // ClearDials empties DialCache, yet the same instance returns from the solid cache.
            Assert.Same(solid, ToolSupport.GetDial("Solid"));
        }

        [Fact]
        public async Task FilteredDialsLeaveTheCachedDialWhole()
        {
            // Name contains "e" matches all three colors, and the ID list keeps 1 and 3, so the
            // filter leaves R and B.
            var filter = DialFilteringCriteria.And(DialFilteringCriteria.NameLike("e"), DialFilteringCriteria.Contains("ID", new[] { 1, 3 }));
            DialCache.RemoveDial("Colors");
            Assert.Equal("R,B", Codes(await ToolSupport.GetDialAsync("Colors", filter)));
            var cached = ToolSupport.GetDial("Colors");
            // Filtered loads do not replace the cached dial, which still holds all three entries.
            var filtered = await ToolSupport.GetDialAsync("Colors", filter);
            Assert.Equal("R,B", Codes(filtered));
            Assert.Equal("R,G,B", Codes(cached));

            // GetClone with true adds a blank entry after the kept ones, with ID int.MinValue and
            // text "(none)".
            var withNull = cached.GetClone(true, i => i.Code != "G");
            Assert.Equal("R,B,", Codes(withNull));
            Assert.Equal((int.MinValue, "(none)"), (withNull[2].ID, withNull[2].DisplayText));
            var unnamed = withNull.GetNewEntry();
            // A null name gives an empty display text.
            unnamed.SetPropertyValue("Name", null);
            Assert.Equal("", unnamed.DisplayText);
        }

        [Fact]
        public void DialsComeOverTheHostAndFromCacheWhenItIsGone()
        {
            // UseHttp routes portal calls through the HTTP host until it is disposed.
            using (_host.UseHttp())
            {
                DialCache.RemoveDial("Dial");
                DialCache.RemoveDial("Colors");
                Assert.Equal("R,G,B", Codes(ToolSupport.GetDial("Colors")));
            }

            Db.Execute("UPDATE tooldial SET timestamp = timestamp + interval '1 hour' WHERE code = 'Colors'");
            DialCache.RemoveDial("Dial");
            ToolSupport.GetDial("Dial");
            IDial stale;
            // Port 1 is unreachable, so after the registry expiry the lookup is expected to return
            // the cached dial instead of failing.
            using (_host.UseHttp(new Uri("http://localhost:1/portal/")))
                stale = ToolSupport.GetDial("Colors");
            Assert.Equal("R,G,B", Codes(stale));
            // After a portal call succeeds again over the normal route, the next lookup is
            // expected to return a reloaded instance.
            CustomerList.Get("none");
            Assert.NotSame(stale, ToolSupport.GetDial("Colors"));
        }

        [Fact]
        public void ApplicationDialClassesComeOverTheHost()
        {
            using (_host.UseHttp())
            {
                DialCache.RemoveDial("AppColors");
                Assert.Equal("#0f0", ((ColorDial)ToolSupport.GetDial("AppColors"))["G"].Hex);
            }
        }

        [Fact]
        public void PreloadLoadsTheMarkedDials()
        {
            DialCache.ClearDials();
            // Preloading runs in the background; the spin waits for PreloadPlain, and the 200 ms
            // sleep gives a wrongly loaded PreloadParam time to appear.
            ToolSupport.PreloadDials(false);
            Assert.True(SpinWait.SpinUntil(() => DialCache.GetDialCodes().Contains("PreloadPlain"), 10000));
            Thread.Sleep(200);
            Assert.DoesNotContain("PreloadParam", DialCache.GetDialCodes());
            Assert.DoesNotContain("Colors", DialCache.GetDialCodes());
        }

        [Fact]
        public void TreesNavigateExpandAndSelect()
        {
            var tree = TestTree.Get("Tree");
            // Without the flag only direct children of node 1 are returned; with true all
            // descendants, including 4 under 2.
            Assert.Equal(new[] { 2, 3 }, tree.GetChildItems(1).Select(i => i.ID));
            Assert.Equal(new[] { 2, 3, 4 }, tree.GetChildItems(1, true).Select(i => i.ID));
            var leaf = tree.GetItem(4);
            // Each Sort value extends the parent's by five digits: node 1 is five zeros, 2 is ten,
            // and leaf 4 is fifteen; node 5, the second root, has "00001".
            Assert.Equal((2, "000000000000000", true), (leaf.Level, leaf.Sort, leaf.LastNode));
            Assert.Equal("00001", tree.GetItem(5).Sort);
            // Level 0 asks for the root ancestor, node 1.
            Assert.Equal(1, tree.GetParentItem(leaf, 0).ID);
            Assert.True(tree.IsChildOf(tree.GetItem(1), leaf));
            Assert.False(tree.IsChildOf(tree.GetItem(5), leaf));
            Assert.True(leaf.Collapsed && leaf.Visible);

            tree.CollapseAll();
            Assert.False(leaf.Visible || tree.GetItem(2).Visible);
            leaf.ExpandParents();
            Assert.True(leaf.Visible && tree.GetItem(2).Visible);
            // ExpandLevel 0 shows level 1 nodes collapsed and hides the leaf; -1 expands every
            // level.
            tree.ExpandLevel = 0;
            Assert.True(tree.GetItem(2).Visible && tree.GetItem(2).Collapsed && !leaf.Visible);
            tree.ExpandLevel = -1;
            Assert.True(leaf.Visible && !leaf.Collapsed && !tree.GetItem(2).Collapsed);
            tree.FillTreeInfo();
            Assert.True(leaf.Visible && !leaf.Collapsed);
            tree.ExpandAll();
            Assert.True(leaf.Visible);

            // In this mode selecting node 1 also selects its descendants but not root 5, and
            // clearing 3 and 4 clears 2 and 1 as well.
            tree.SelectionMode = DialSelectionMode.MultiWithChildren;
            tree.GetItem(1).IsSelected = true;
            Assert.True(tree.GetItem(2).IsSelected && leaf.IsSelected && !tree.GetItem(5).IsSelected);
            tree.GetItem(3).IsSelected = false;
            leaf.IsSelected = false;
            Assert.False(tree.GetItem(2).IsSelected || tree.GetItem(1).IsSelected);

            // After switching to Single, the expected selection is nodes 3 and 4, and node 1
            // cannot be selected.
            tree.SelectionMode = DialSelectionMode.Single;
            tree.GetItem(3).IsSelected = true;
            leaf.IsSelected = true;
            Assert.Equal(new[] { 3, 4 }, tree.Where(i => i.IsSelected).Select(i => i.ID));
            Assert.False(tree.GetItem(1).IsSelectable);

            // Renumbering to 50 changes the ID but IndexOfFast still returns the node's old
            // position.
            var index = tree.IndexOfFast(tree.GetItem(5));
            tree.GetItem(5).Renumber(50);
            Assert.Equal(index, tree.IndexOfFast(tree.GetItem(50)));
        }

        [Fact]
        public void EditedTreeSavesItsRows()
        {
            var tree = TestTree.Get("Tree");
            tree.Add(TestNode.New(6, 5, "B1"));
            // Node 6 is the first child of 5, so its Sort is 5's "00001" followed by "00000".
            Assert.Equal((1, "0000100000"), (tree.GetItem(6).Level, tree.GetItem(6).Sort));
            tree.ExpandLevel = -1;
            // With ExpandLevel -1, a newly added node starts expanded.
            tree.Add(TestNode.New(7, 6, "B1a"));
            Assert.False(tree.GetItem(7).Collapsed);
            // Moving node 3 under 5 makes it the second child there, "0000100001".
            tree.ChangeParent(tree.GetItem(3), 5);
            Assert.Equal((1, "0000100001"), (tree.GetItem(3).Level, tree.GetItem(3).Sort));
            Assert.Equal(new[] { 3, 6 }.OrderBy(i => i), tree.GetChildItems(5).Select(i => i.ID).OrderBy(i => i));
            // Removing node 2 also removes its child 4.
            tree.Remove(tree.GetItem(2));
            Assert.Null(tree.GetItem(4));
            tree = tree.Save();

            // After the save, 2 and 4 are deleted, 3 points to 5, and 6 and 7 are inserted.
            Assert.Equal("1:,3:5,5:,6:5,7:6", Db.Scalar<string>("SELECT string_agg(id || ':' || coalesce(idparent::text, ''), ',' ORDER BY id) FROM treenode"));
            Assert.False(tree.IsDirty);
        }

        [Fact]
        public async Task ActivityLogWritesTheUsersRow()
        {
            var id = Db.AddUser("dial-log", "pw");
            Assert.True(Principal.Login("dial-log", "pw"));
            // The log row must carry the logged-in user's id.
            await ToolActivityLog.ExecuteAsync("Orders", "opened");
            Assert.Equal(id, Db.Scalar<int>("SELECT iduser FROM toolactivitylog WHERE toolcode = 'Orders' AND value = 'opened'"));
        }

        [Fact]
        public void CulturesAndContainerDialsAreLookedUp()
        {
            // The first argument selects the language and the second the country; int.MinValue
            // gives the neutral "de".
            Assert.Equal("cs-CZ", CultureSupport.GetCulture(1, 1).Name);
            Assert.Equal("de", CultureSupport.GetCulture(2, int.MinValue).Name);
            var before = CultureInfo.CurrentCulture;
            // The block sets the UI culture inside and restores the previous culture when
            // disposed.
            using (CultureSupport.GetCultureBlock(2, 2))
                Assert.Equal("de-AT", CultureInfo.CurrentUICulture.Name);
            Assert.Equal(before, CultureInfo.CurrentCulture);

            var own = ToolSupport.GetDial("Colors").GetClone(false, i => i.Code == "R");
            var customer = Customer.New();
            customer.Address = Address.New("x");
            // Without a container the address resolves the global Colors dial; after the container
            // is set on its parent customer, the same lookup returns the container's single-entry
            // dial.
            Assert.Equal("R,G,B", Codes(customer.Address.Lookup("Colors")));
            ((IDialContainerClient)customer).DialContainer = new SingleDialContainer(own);
            Assert.Equal("R", Codes(customer.Address.Lookup("Colors")));
        }

        /// <summary>
        /// Returns the same dial whatever code is asked for.
        /// </summary>
        private sealed class SingleDialContainer : IDialContainer
        {
            private readonly IDial _dial;

            public SingleDialContainer(IDial dial)
            {
                _dial = dial;
            }

            public IDial GetDial(string code) => _dial;
        }
    }

    [Serializable]
    public sealed class ColorEntry : DialEntryBase<ColorEntry>
    {
        public static readonly IPropertyInfo<string> HexProperty = RegisterProperty<string>(p => p.Hex);
        /// <summary>
        /// Hex has no setter; its value comes from the row passed to the base constructor.
        /// </summary>
        public string Hex => ReadProperty(HexProperty);

        internal static ColorEntry Get(DataMap map) => new ColorEntry(map);

        private ColorEntry(DataMap map) : base(map)
        {
        }

        private ColorEntry(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// An application's own dial class, found through the registry's BOType.
    /// </summary>
    [Serializable]
    public sealed class ColorDial : DialBase<ColorDial, ColorEntry>
    {
        public static ColorDial Get(string code) => DataPortal.Fetch<ColorDial>(new Criteria(code));

        /// <summary>
        /// Supplies the row factory, so every entry of this dial is a ColorEntry.
        /// </summary>
        protected override Func<DataMap, ColorEntry> GetGetChildMethod() => ColorEntry.Get;

        private ColorDial()
        {
        }

        private ColorDial(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// A node of an application tree that writes its own row.
    /// </summary>
    [Serializable]
    public sealed class TestNode : TreeBase<TestNode>
    {
        /// <summary>
        /// Values are loaded without the setters, and the code doubles as the name.
        /// </summary>
        public static TestNode New(int id, int idParent, string code)
        {
            var node = new TestNode();
            node.LoadProperty(IDProperty, id);
            node.LoadProperty(IDParentProperty, idParent);
            node.LoadProperty(CodeProperty, code);
            node.LoadProperty(NameProperty, code);
            return node;
        }

        internal static TestNode Get(DataMap map) => new TestNode(map);

        /// <summary>
        /// Exposes UpdateIDAndReferences so the tree test can change a node's ID.
        /// </summary>
        public void Renumber(int id) => UpdateIDAndReferences(id);

        /// <summary>
        /// Writes the row by procedure, then MarkOld so the saved tree reports IsDirty false.
        /// </summary>
        protected override void Update()
        {
            ServiceProvider.GetService<IPersister>().Execute("ptreenode_save", new DataMap { { "ID", ID }, { "IDParent", IDParent }, { "Code", Code }, { "Name", Name } });
            MarkOld();
        }

        /// <summary>
        /// Deletes only this node's row; the tree save also removes rows for the removed node's
        /// child.
        /// </summary>
        protected override void DeleteSelf()
        {
            ServiceProvider.GetService<IPersister>().Execute("ptreenode_d", new DataMap { { "ID", ID } });
        }

        private TestNode()
        {
        }

        private TestNode(DataMap map) : base(map)
        {
        }

        private TestNode(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class TestTree : TreeCollectionBase<TestTree, TestNode>
    {
        public static TestTree Get(string code) => DataPortal.Fetch<TestTree>(new Criteria(code));

        /// <summary>
        /// Supplies the row factory, so every fetched node is a TestNode.
        /// </summary>
        protected override Func<DataMap, TestNode> GetGetChildMethod() => TestNode.Get;

        private TestTree()
        {
        }

        private TestTree(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
