/*
 * Runs modules through the server in three tests. One covers insert, read-back, update and delete,
 * one saves a module together with its page placements, and one submits a placement missing its
 * pane name, whose failure must leave no module behind.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace zalvaRel.Tests
{
    /// <summary>
    /// Sharing the TelveNor collection keeps these tests from running in parallel with the other
    /// classes that use the same server.
    /// </summary>
    [Collection("TelveNor")]
    public class ModuleTests
    {
        static mp_Module NewModule(string title)
        {
            // A fresh Guid per module keeps rows from different tests apart, and CreatedDate is
            // set so the read-back can compare it.
            return new mp_Module { ModuleDefID = 1, ModuleTitle = title, EditUserID = 2, Guid = Guid.NewGuid(), CreatedDate = new DateTime(2026, 12, 13, 10, 30, 0) };
        }

        [Fact]
        public void AddsQueriesChangesAndDeletesAModule()
        {
            var context = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            var module = NewModule("Weather");
            context.mp_Modules.InsertOnSubmit(module);
            context.SubmitChanges();
            Assert.NotEqual(0, module.ModuleID);

            // A new context reads from the database instead of returning the instance the first
            // context already tracks.
            var stored = new mojoPortalDataContext(TelveNorServer.ConnectionString).mp_Modules.Single(m => m.ModuleID == module.ModuleID);
            // The unset HideFromAuth is expected back as false and the unset ShowTitle as null.
            Assert.Equal(new object[] { "Weather", module.Guid, module.CreatedDate, false, null }, new object[] { stored.ModuleTitle, stored.Guid, stored.CreatedDate, stored.HideFromAuth, stored.ShowTitle });

            module.ModuleTitle = "News";
            // The same context still tracks this instance, so changing its title and submitting
            // again issues an update.
            context.SubmitChanges();
            Assert.Equal("News", new mojoPortalDataContext(TelveNorServer.ConnectionString).mp_Modules.Single(m => m.ModuleID == module.ModuleID).ModuleTitle);

            context.mp_Modules.DeleteOnSubmit(module);
            context.SubmitChanges();
            Assert.False(new mojoPortalDataContext(TelveNorServer.ConnectionString).mp_Modules.Any(m => m.ModuleID == module.ModuleID));
        }

        [Fact]
        public void SavesAModuleWithItsPlacementsAndLoadsThemBack()
        {
            var context = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            var module = NewModule("Links");
            module.mp_PageModules.Add(new mp_PageModule { PageID = 1, PaneName = "left", PublishBeginDate = new DateTime(2026, 1, 1) });
            // Only the second placement sets ModuleOrder, so the first is expected back with 0.
            module.mp_PageModules.Add(new mp_PageModule { PageID = 2, PaneName = "right", ModuleOrder = 3, PublishBeginDate = new DateTime(2026, 1, 1) });
            context.mp_Modules.InsertOnSubmit(module);
            context.SubmitChanges();

            var loaded = new mojoPortalDataContext(TelveNorServer.ConnectionString).mp_Modules.Single(m => m.ModuleID == module.ModuleID);
            Assert.Equal(new[] { "1 left 0", "2 right 3" }, loaded.mp_PageModules.OrderBy(p => p.PageID).Select(p => p.PageID + " " + p.PaneName + " " + p.ModuleOrder));
            // Each placement carries the key generated for its module, which shows the key was
            // passed on at submit.
            Assert.All(loaded.mp_PageModules, p => Assert.Equal(module.ModuleID, p.ModuleID));
        }

        [Fact]
        public void APlacementWithoutAPaneNameFailsOnSubmit()
        {
            var context = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            var module = NewModule("Empty pane");
            module.mp_PageModules.Add(new mp_PageModule { PageID = 1, PublishBeginDate = new DateTime(2026, 1, 1) });
            context.mp_Modules.InsertOnSubmit(module);

            // The missing PaneName is expected to make the placement insert fail on the server.
            Assert.Throws<SqlException>(() => context.SubmitChanges());
            // No module with this title may remain, so the module insert submitted along with the
            // placement must be undone too.
            Assert.False(new mojoPortalDataContext(TelveNorServer.ConnectionString).mp_Modules.Any(m => m.ModuleTitle == "Empty pane"));
        }
    }
}
