using System;
using System.Data;

using Imaging.SQL;

namespace Imaging.Utility.Licensing
{
    /// <summary>
    /// One held licence session of a counted module, kept as a row of the Sessions table so that
    /// spCleanSessions3 can count it until it is released or stops being refreshed.
    /// </summary>
    public class License
    {
        private string _Module;
        private Guid _ID = Guid.NewGuid();

        public string Program { get; set; }
        public Guid ComputerID { get; set; }

        public Guid ID
        {
            get { return _ID; }
        }

        public License(string module)
        {
            _Module = module;
        }

        /// <summary>
        /// Inserts the session row, with the licence ID of the licensing object, or Guid.Empty
        /// when it is null or has none. Returns true when the row was written.
        /// </summary>
        public bool Save(MisarioLicensing licensing)
        {
            string licenseID = licensing == null ? null : licensing.GetLicenseID();

            string insert = "INSERT INTO Sessions (sessID, sessProgram, sessModule, compID, sessLicenseID, sessLastRefresh) " +
                            "VALUES (@sessID, @sessProgram, @sessModule, @compID, @sessLicenseID, CURRENT_TIMESTAMP)";
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@sessID", SqlDbType.UniqueIdentifier, ID);
            parameters.Add("@sessProgram", SqlDbType.VarChar, Program);
            parameters.Add("@sessModule", SqlDbType.VarChar, _Module);
            parameters.Add("@compID", SqlDbType.UniqueIdentifier, ComputerID);
            parameters.Add("@sessLicenseID", SqlDbType.UniqueIdentifier, licenseID == null ? Guid.Empty : new Guid(licenseID));

            try
            {
                new dbConnection().ExecuteScalar(insert, parameters);
                return true;
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
                return false;
            }
        }

        /// <summary>
        /// Stamps the session's last refresh. Returns false when its row is gone, cleaned up as
        /// stale or released elsewhere.
        /// </summary>
        public bool Refresh(MisarioLicensing licensing)
        {
            dbConnection conn = new dbConnection();
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@sessID", SqlDbType.UniqueIdentifier, ID);

            conn.ExecuteScalar("UPDATE Sessions SET sessLastRefresh = CURRENT_TIMESTAMP WHERE sessID = @sessID", parameters);
            return Convert.ToInt32(conn.ExecuteScalar("SELECT COUNT(*) FROM Sessions WHERE sessID = @sessID", parameters)) > 0;
        }

        public void Release()
        {
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@sessID", SqlDbType.UniqueIdentifier, ID);

            new dbConnection().ExecuteScalar("DELETE FROM Sessions WHERE sessID = @sessID", parameters);
        }
    }
}
