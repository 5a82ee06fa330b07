/*
 * Checks that the shipping class loads a plugin type named by the caller and forwards its override
 * questions and override steps to it. The plugin overrides a step only when its Is… method says so
 * for the given arguments. Failing to load a later plugin drops the earlier one, after which
 * nothing is overridden and the override methods return empty strings. A plugin's exception
 * reaches the caller as a plain Exception with the same message.
 */
using System;
using System.Data;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Caller-supplied plugins that override steps.
    /// </summary>
    public class PluginTests : IClassFixture<TestDatabase>
    {
        /// <summary>The caller's plugin.</summary>
        public class PickingPlugin
        {
            /// <summary>
            /// Overrides the step only for sorting table #T1.
            /// </summary>
            public bool IsOverrideChangePickingOrders(string sortingTable, string ex) => sortingTable == "#T1";

            public string OverrideChangePickingOrders(string sortingTable, string ex) => "changed " + sortingTable + ex;

            /// <summary>
            /// Overrides only when the first table has exactly one row and the user is admin.
            /// </summary>
            public bool IsOverrideBuildShopTinAndCheckL(DataSet ds, string user, string ex) => ds.Tables[0].Rows.Count == 1 && user == "admin";

            /// <summary>
            /// Always throws, so the error path can be tested.
            /// </summary>
            public string OverrideBuildShopTinAndCheckL(DataSet ds, string user, string ex) => throw new InvalidOperationException("no shop for " + ds.Tables[0].Rows[0][0]);
        }

        private readonly KS2_RetailOrderDelivery delivery = new KS2_RetailOrderDelivery();

        [Fact]
        public void PluginNamedByTheCallerOverridesTheSteps()
        {
            // The type is named by its assembly-qualified name and loaded by reflection; success
            // returns true.
            Assert.True(delivery.CreatePluginInstance(typeof(PickingPlugin).AssemblyQualifiedName));
            Assert.True(delivery.IsOverrideChangePickingOrders("#T1", ""));
            Assert.False(delivery.IsOverrideChangePickingOrders("#T2", ""));
            // The plugin's answer is returned unchanged, the extra argument appended.
            Assert.Equal("changed #T1 at 9", delivery.OverrideChangePickingOrders("#T1", " at 9"));
            var ds = new DataSet();
            ds.Tables.Add().Columns.Add("SortingID");
            ds.Tables[0].Rows.Add("P1");
            Assert.True(delivery.IsOverrideBuildShopTinAndCheckL(ds, "admin", ""));
            Assert.False(delivery.IsOverrideBuildShopTinAndCheckL(ds, "guest", ""));
        }

        [Fact]
        public void WithoutAPluginNothingIsOverridden()
        {
            Assert.True(delivery.CreatePluginInstance(typeof(PickingPlugin).AssemblyQualifiedName));
            // A type that cannot be loaded returns false and also discards the plugin loaded just
            // before.
            Assert.False(delivery.CreatePluginInstance("Torvoza.Plugin.KS2_Picking,Torvoza.Plugin"));
            Assert.False(delivery.IsOverrideChangePickingOrders("#T1", ""));
            Assert.Equal("", delivery.OverrideChangePickingOrders("#T1", ""));
            Assert.False(delivery.IsOverrideBuildShopTinAndCheckL(new DataSet(), "admin", ""));
            Assert.Equal("", delivery.OverrideBuildShopTinAndCheckL(new DataSet(), "admin", ""));
        }

        [Fact]
        public void APluginsErrorComesBackWithItsMessage()
        {
            delivery.CreatePluginInstance(typeof(PickingPlugin).AssemblyQualifiedName);
            var ds = new DataSet();
            ds.Tables.Add().Columns.Add("SortingID");
            ds.Tables[0].Rows.Add("P1");
            // Assert.Throws demands exactly Exception, so the plugin's InvalidOperationException
            // is rethrown as a new Exception carrying its message.
            var error = Assert.Throws<Exception>(() => delivery.OverrideBuildShopTinAndCheckL(ds, "admin", ""));
            Assert.Equal("no shop for P1", error.Message);
        }
    }
}
