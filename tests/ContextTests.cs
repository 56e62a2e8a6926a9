/*
 * Checks that each way to build a context reaches the test server: a connection string, a
 * connection string with an attribute mapping source, an already open connection, the project
 * setting, and the app settings key of the second context class.
 */
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace zalvaRel.Tests
{
    [Collection("TelveNor")]
    public class ContextTests
    {
        [Fact]
        public void OpensFromAConnectionStringAnOpenConnectionAndAMappingSource()
        {
            // Counting negative keys forces a real query round trip while expecting no rows.
            Assert.Equal(0, new mojoPortalDataContext(TelveNorServer.ConnectionString).mp_Modules.Count(m => m.ModuleID < 0));
            Assert.Equal(0, new mojoPortalDataContext(TelveNorServer.ConnectionString, new AttributeMappingSource()).mp_Modules.Count(m => m.ModuleID < 0));
            using (var connection = new SqlConnection(TelveNorServer.ConnectionString))
            {
                connection.Open();
                Assert.Equal(0, new mojoPortalDataContext(connection).mp_Modules.Count(m => m.ModuleID < 0));
            }
        }

        [Fact]
        public void OpensFromTheProjectSetting()
        {
            Assert.Equal(0, new mojoPortalDataContext().mp_Modules.Count(m => m.ModuleID < 0));
        }

        [Fact]
        public void OpensFromTheAppSettingsKey()
        {
            Assert.Equal(0, new mojoPortalLinq().mp_Modules.Count(m => m.ModuleID < 0));
        }
    }
}
