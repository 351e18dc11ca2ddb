/*
 * Tests LicenseManager and License against the database named by the connection string written to
 * dolphin.ini. The tests cover this workstation's Computers row, the answers given when no licence
 * exists, and the dropping of sessions whose last refresh is too old. Helpers run SQL directly
 * through a dbConnection to prepare or inspect rows between calls.
 */
using System;
using System.Data;
using Imaging.SQL;
using Imaging.Utility.Licensing;
using Xunit;

namespace Imaging.Utility.Tests
{
    /// <summary>
    /// Runs against the test database that tests/run.sh loads from src/SQL/schema.sql.
    /// </summary>
    public class LicenseManagerTests
    {
        private readonly dbConnection conn = new dbConnection();

        public LicenseManagerTests()
        {
            new IniClass("dolphin.ini").IniWriteValue("Database", "ConnectionString",
                "Host=localhost;Port=5432;Database=imaging_test;Username=imaging;Password=imaging", false);
        }

        /// <summary>
        /// Also used for plain updates, whose scalar result is ignored.
        /// </summary>
        private object Scalar(string sql, Guid id)
        {
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@id", SqlDbType.UniqueIdentifier, id);
            return conn.ExecuteScalar(sql, parameters);
        }

        private DataTableReader Computer()
        {
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@name", SqlDbType.VarChar, MisarioSettings.ComputerName);
            // Finds this machine's row by its computer name; the Read assertion fails the test if
            // none exists.
            DataTableReader record = conn.OpenRecordset("SELECT compID, empIDLast, compIPAddress FROM Computers WHERE compName = @name", parameters);
            Assert.True(record.Read());
            return record;
        }

        [Fact]
        public void RegistersThisWorkstationAndUpdatesItsRow()
        {
            LicenseManager manager = new LicenseManager();

            Assert.True(manager.UpdateComputers(false));
            DataTableReader row = Computer();
            Assert.Equal(row.GetGuid(0), manager.ComputerID);
            string address = row.GetString(2);

            Guid employee = Guid.NewGuid();
            // Sets every Computers row, giving a wrong address and a known employee to check
            // against.
            Scalar("UPDATE Computers SET compIPAddress = 'stale', empIDLast = @id", employee);
            Assert.True(manager.UpdateComputers(false));
            row = Computer();
            // An update without the flag restores the address but keeps empIDLast.
            Assert.Equal(address, row.GetString(2));
            Assert.Equal(employee, row.GetGuid(1));

            Assert.True(manager.UpdateComputers(true));
            row = Computer();
            // With the flag, empIDLast is reset to the empty Guid while the computer ID stays the
            // same.
            Assert.Equal(Guid.Empty, row.GetGuid(1));
            Assert.Equal(manager.ComputerID, row.GetGuid(0));
            // Only one row exists for this computer name.
            Assert.False(row.Read());
        }

        [Fact]
        public void AnswersEveryLicenceQueryNotLicensed()
        {
            LicenseManager manager = new LicenseManager();
            // With no licences in the database, every query answers false, zero or an empty
            // string.
            manager.RefreshLicense();

            Assert.False(manager.IsEnabled("DI_View"));
            Assert.False(manager.GetLicense("DI_View", false));
            Assert.False(manager.GetLicense("No such module", true));
            Assert.False(manager.IsLicenseExpired("DI_View"));
            Assert.Equal("", manager.CheckLicenseExpirations());
            Assert.Equal(0, manager.GetTotalLicenseCount("DI_View"));
            Assert.Equal("", manager.GetSessionID());
            Assert.Equal("", manager.GetLicenseExpiration("No such module"));
        }

        [Fact]
        public void CleanupDropsStaleSessionsAndCountsTheHeldOnes()
        {
            LicenseManager manager = new LicenseManager();
            manager.UpdateComputers(false);
            License held = new License("DI_View") { Program = manager.Program, ComputerID = manager.ComputerID };
            License stale = new License("DI_View") { Program = manager.Program, ComputerID = manager.ComputerID };
            License otherModule = new License("DI_Other") { Program = manager.Program, ComputerID = manager.ComputerID };
            Assert.True(held.Save(null));
            Assert.True(stale.Save(new MisarioLicensing()));
            Assert.True(otherModule.Save(null));
            // Backdates only the stale session by two minutes so the next count treats it as
            // expired.
            Scalar("UPDATE Sessions SET sessLastRefresh = sessLastRefresh - interval '2 minutes' WHERE sessID = @id", stale.ID);

            // no licences, one session held
            Assert.Equal(-1, manager.GetAvailableLicenseCount("DI_View", false));
            // The count above dropped the backdated session, so it can no longer refresh, while
            // the held one still can.
            Assert.False(stale.Refresh(null));
            Assert.True(held.Refresh(null));

            Scalar("UPDATE Sessions SET sessLastRefresh = sessLastRefresh - interval '2 minutes' WHERE sessID = @id", otherModule.ID);
            // Releasing DI_View with the flag also dropped the backdated DI_Other session.
            manager.ReleaseLicense("DI_View", true);
            Assert.False(otherModule.Refresh(null));

            held.Release();
            // A released session can't be refreshed.
            Assert.False(held.Refresh(null));
            Assert.Equal(0, manager.GetAvailableLicenseCount("DI_View", true));
            // No assertions follow; these calls only have to complete without throwing.
            manager.ReleaseAll();
            manager.RefreshLicenses(false);
        }
    }
}
