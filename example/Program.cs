/*
 * Builds a data context from the default settings and inserts one module with a single page
 * placement. It then prints every stored module with its placements, writes one module setting
 * through the update procedure, lists that module's settings and reads the module back through the
 * select-one procedure.
 */
using System;
using System.Linq;
using zalvaRel;

namespace Example
{
    class Program
    {
        static void Main()
        {
            var context = new mojoPortalDataContext();

            var module = new mp_Module { ModuleDefID = 1, ModuleTitle = "Welcome", EditUserID = 1, Guid = Guid.NewGuid() };
            module.mp_PageModules.Add(new mp_PageModule { PageID = 1, PaneName = "content", PublishBeginDate = new DateTime(2026, 12, 13) });
            context.mp_Modules.InsertOnSubmit(module);
            context.SubmitChanges();

            foreach (var stored in context.mp_Modules.ToList())
                Console.WriteLine("Module {0} '{1}' on {2}", stored.ModuleID, stored.ModuleTitle,
                    string.Join(", ", stored.mp_PageModules.Select(p => "page " + p.PageID + " (" + p.PaneName + ")")));

            // The module's key is read after SubmitChanges, so the insert must already have filled
            // it in.
            context.mp_ModuleSettings_Update(module.Guid, module.ModuleID, "Greeting", "Hello");
            foreach (var setting in context.mp_ModuleSettings_Select(module.ModuleID))
                Console.WriteLine("Setting {0} = {1}", setting.SettingName, setting.SettingValue);

            // Single throws unless exactly one row comes back.
            var one = context.mp_Modules_SelectOne(module.ModuleID).Single();
            Console.WriteLine("SelectOne: module {0} '{1}', include in search: {2}", one.ModuleID, one.ModuleTitle, one.IncludeInSearch?.ToString() ?? "null");
        }
    }
}
