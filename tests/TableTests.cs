/*
 * Checks that rows written through mojoPortalDataContext can be read back: one context inserts a
 * row into each of five tables and submits, and a second context queries each row and compares one
 * field.
 */
using System;
using System.Linq;
using Xunit;

namespace zalvaRel.Tests
{
    /// <summary>
    /// Joins the TelveNor collection, whose fixture starts the server with its schema once before
    /// these tests run.
    /// </summary>
    [Collection("TelveNor")]
    public class TableTests
    {
        [Fact]
        public void StoresAndReadsARowOfEachOtherTable()
        {
            var context = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            var counter = new ud_Counter { Name = "visits", Count = 12 };
            var user = new mp_User { UserGuid = Guid.NewGuid(), Name = "Ada" };
            var country = new mp_GeoCountry { Guid = Guid.NewGuid(), Name = "Norway" };
            var zone = new mp_GeoZone { Guid = Guid.NewGuid(), CountryGuid = country.Guid, Name = "Oslo" };
            context.ud_Counters.InsertOnSubmit(counter);
            context.mp_Users.InsertOnSubmit(user);
            context.mp_GeoCountries.InsertOnSubmit(country);
            context.mp_GeoZones.InsertOnSubmit(zone);
            context.SubmitChanges();
            // Built only after the first SubmitChanges, so it reads user.UserID as it stands once
            // the user row is stored.
            var role = new mp_UserRole { UserID = user.UserID, RoleID = 3 };
            context.mp_UserRoles.InsertOnSubmit(role);
            context.SubmitChanges();

            // A fresh context, so the reads go to the database rather than to the writer's tracked
            // objects.
            var reader = new mojoPortalDataContext(TelveNorServer.ConnectionString);
            Assert.Equal(12, reader.ud_Counters.Single(c => c.ID == counter.ID).Count);
            Assert.Equal("Ada", reader.mp_Users.Single(u => u.UserGuid == user.UserGuid && u.UserID == user.UserID).Name);
            Assert.Equal("Norway", reader.mp_GeoCountries.Single(c => c.Guid == country.Guid).Name);
            Assert.Equal("Oslo", reader.mp_GeoZones.Single(z => z.CountryGuid == country.Guid).Name);
            Assert.Equal(3, reader.mp_UserRoles.Single(r => r.ID == role.ID && r.UserID == user.UserID).RoleID);
        }
    }
}
