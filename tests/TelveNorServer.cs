using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zalvaRel.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServer) once, on localhost's port 1433, with the TelveNor schema.</summary>
    [CollectionDefinition("TelveNor")]
    public class TelveNorServer : ICollectionFixture<TelveNorServer>
    {
        public const string ConnectionString = "Data Source=localhost;Initial Catalog=TelveNor;User ID=tester;Password=tester";

        public TelveNorServer()
        {
            SqlServerStandIn.Program.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelveNor.sql"), 1433);
        }
    }
}
