/*
 * Checks in memory, without the server, that the module–placement association keeps the
 * placement's mp_Module and ModuleID in step on add and remove, and that ModuleID cannot be
 * changed once mp_Module is set.
 */
using System.Data.Linq;
using Xunit;

namespace zalvaRel.Tests
{
    public class PageModuleRulesTests
    {
        [Fact]
        public void AddingAndRemovingAPlacementKeepsItsModuleKeyInStep()
        {
            var module = new mp_Module { ModuleID = 7 };
            var placement = new mp_PageModule { PageID = 1, PaneName = "content" };

            module.mp_PageModules.Add(placement);
            Assert.Same(module, placement.mp_Module);
            Assert.Equal(7, placement.ModuleID);

            module.mp_PageModules.Remove(placement);
            Assert.Null(placement.mp_Module);
            Assert.Equal(0, placement.ModuleID);
        }

        [Fact]
        public void SettingTheKeyOnceTheModuleIsAssignedThrows()
        {
            var placement = new mp_PageModule { mp_Module = new mp_Module { ModuleID = 3 } };

            Assert.Throws<ForeignKeyReferenceAlreadyHasValueException>(() => placement.ModuleID = 4);
            // Setting the key to the value it already has is allowed.
            placement.ModuleID = 3;
        }
    }
}
