/*
 * Tests the generated stored procedure methods on a freshly inserted module. The settings update
 * adds or replaces a named setting, the settings select lists them, and select-one returns the
 * module's row or nothing.
 */
using System;
using System.Linq;
using Xunit;

namespace zalvaRel.Tests
{
    [Collection("TelveNor")]
    public class ProcedureTests
    {
        static mp_Module StoredModule(mojoPortalDataContext context)
        {
            var module = new mp_Module { ModuleDefID = 4, ModuleTitle = "Blog", CacheTime = 60, EditUserID = 9, HideFromAuth = true, Guid = Guid.NewGuid(), ViewRoles = "All Users;" };
            context.mp_Modules.InsertOnSubmit(module);
            context.SubmitChanges();
            return module;
        }

        [Fact]
        public void UpdateSetsAModuleSettingAndSelectReadsIt()
        {
            var context = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            var module = StoredModule(context);

            // The first update's return value is expected to be 0.
            Assert.Equal(0, context.mp_ModuleSettings_Update(module.Guid, module.ModuleID, "PageSize", "10"));
            // Writing PageSize again must replace the earlier value, since the list below holds
            // PageSize only once, at 25.
            context.mp_ModuleSettings_Update(module.Guid, module.ModuleID, "PageSize", "25");
            context.mp_ModuleSettings_Update(module.Guid, module.ModuleID, "Theme", "dark");

            // Sorted by name because the procedure's row order is not relied on.
            var settings = context.mp_ModuleSettings_Select(module.ModuleID).OrderBy(s => s.SettingName).ToList();
            Assert.Equal(new[] { "PageSize=25", "Theme=dark" }, settings.Select(s => s.SettingName + "=" + s.SettingValue));
            Assert.All(settings, s => Assert.Equal(new object[] { module.ModuleID, module.Guid }, new object[] { s.ModuleID, s.ModuleGuid }));
        }

        [Fact]
        public void SelectOneReadsAStoredModuleAndNothingForAMissingId()
        {
            var context = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            var module = StoredModule(context);

            var row = context.mp_Modules_SelectOne(module.ModuleID).Single();
            // Fields never set on insert are expected as false for HideFromUnAuth and as null for
            // SiteID and IncludeInSearch.
            Assert.Equal(new object[] { module.ModuleID, 4, "Blog", 60, 9, true, false, module.Guid, "All Users;", null, null },
                new object[] { row.ModuleID, row.ModuleDefID, row.ModuleTitle, row.CacheTime, row.EditUserID, row.HideFromAuth, row.HideFromUnAuth, row.Guid, row.ViewRoles, row.SiteID, row.IncludeInSearch });
            // An id that matches no module gives an empty result rather than an error.
            Assert.Empty(context.mp_Modules_SelectOne(-1));
        }
    }
}
