/*
 * Tracks which licensed modules this computer may use and holds the license sessions it has taken.
 * Each module name is turned into a MisarioLicensePoint. Uncounted modules are answered from the
 * licensing status alone, while counted ones need a License saved through License.Save and kept in
 * _Licenses until it is released. Before a counted session is granted, a stored procedure that
 * cleans sessions runs for this program, module and ComputerID. ComputerID, which UpdateComputers
 * fills from the Computers table, is sent with every cleanup and stored on each new License. The
 * same status data also feeds expiry messages, per-module expiry text and the info dialog.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Net;


using Imaging.SQL;

namespace Imaging.Utility.Licensing
{
    /// <summary>
    /// Process-wide holder of license sessions. Uncounted modules are answered from the licensing
    /// status alone. Counted modules hold one License per MisarioLicensePoint in _Licenses, and
    /// this class creates, refreshes and releases them.
    /// </summary>
    public class LicenseManager
    {
        public const int MaxLicenseLifetimeMinutes = 1;

        /// <summary>
        /// Shared instance handed out by Get. DisposeSingleton only drops the reference, so the
        /// next Get builds a new instance with an empty _Licenses and a new MisarioLicensing,
        /// without releasing sessions held by the old one.
        /// </summary>
        private static LicenseManager _Singleton = null;

        private string _Program = "Misario Imaging";
        /// <summary>
        /// Stays Guid.Empty until UpdateComputers finds a row for this computer name. It is passed
        /// to the cleanup procedure and stored on new licenses.
        /// </summary>
        private Guid _ComputerID = Guid.Empty;

        /// <summary>
        /// Held counted sessions, at most one per license point. An entry is added only after
        /// License.Save succeeds and is removed after Release.
        /// </summary>
        private Dictionary<MisarioLicensePoint, License> _Licenses = new Dictionary<MisarioLicensePoint, License>();
        
        /// <summary>
        /// Source of all licensing status, counts and expirations; it is created in the constructor
        /// and never replaced.
        /// </summary>
        private MisarioLicensing _MisarioLicensing;

        public string Program
        {
            get { return _Program; }
            set { _Program = value; }
        }

        public Guid ComputerID
        {
            get { return _ComputerID; }
            set { _ComputerID = value; }
        }
        
        public string CustomerID
        {
            get
            {
                return MisarioLicensing.GetCustomerID();
            }
        }

        public LicenseManager()
        {
            _MisarioLicensing = new MisarioLicensing();
        }

        /// <summary>
        /// Creates the shared instance lazily on the first call.
        /// </summary>
        public static LicenseManager Get()
        {
            if (_Singleton == null)
                _Singleton = new LicenseManager();

            return _Singleton;
        }

        public static void DisposeSingleton()
        {
            _Singleton = null;
        }

        /// <summary>
        /// Registers this computer through spSaveComputer and then reads its compID back into
        /// ComputerID. Returns true only when the save procedure returns at least one row;
        /// ComputerID is looked up whatever that result is.
        /// </summary>
        public bool UpdateComputers(bool bUpdateEmployeeID)
        {
            bool bValid = false;

            // Get computer name
            string computerName = MisarioSettings.ComputerName;

            // Get IP address
            string ipAddr = "";
            // Any DNS failure is swallowed and leaves ipAddr empty, so the computer is still
            // saved, just without an address.
            try
            {   // Lookup the IP address for this hostname...
                IPAddress[] addresses = Dns.GetHostAddresses(computerName);
                // Now we've got a list to pick a version 4 IP from... get the first one...
                foreach (IPAddress curAddress in addresses)
                {
                    // Takes the first IPv4 address. If the host has only IPv6 addresses, ipAddr
                    // stays empty.
                    if (curAddress.AddressFamily.ToString() == System.Net.Sockets.AddressFamily.InterNetwork.ToString())
                    {
                        ipAddr = curAddress.ToString();
                        break;
                    }
                }
            }
            catch
            { }


            // Save computer
            dbConnection conn = new dbConnection();
            string proc = "EXEC spSaveComputer @compName, @empIDLast, @compIPAddress, @updateEmployeeID";
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@compName", SqlDbType.VarChar, computerName);
            // The last employee is always sent as Guid.Empty, and bUpdateEmployeeID goes to the
            // procedure as a TinyInt flag.
            parameters.Add("@empIDLast", SqlDbType.UniqueIdentifier, Guid.Empty);
            parameters.Add("@compIPAddress", SqlDbType.VarChar, ipAddr);
            parameters.Add("@updateEmployeeID", SqlDbType.TinyInt, bUpdateEmployeeID);

            DataTableReader record = conn.OpenRecordset(proc, parameters);

            if (record != null && !record.IsClosed && record.HasRows)
            {
                if (record.Read())
                {


                    bValid = true;
                }
                record.Close();
            }


            // Always get computerID!
            string selectCompID = "SELECT compID FROM Computers where compName = @compName";
            dbQueryParameters selectParameters = new dbQueryParameters();
            selectParameters.Add("@compName", SqlDbType.VarChar, computerName);
            record = conn.OpenRecordset(selectCompID, selectParameters);
            if (record != null && record.HasRows)
            {
                if (record.Read())
                {
                    // A NULL compID sets Guid.Empty. If no row matches, ComputerID keeps its
                    // previous value.
                    ComputerID = record.IsDBNull(0) ? Guid.Empty : record.GetGuid(0);
                }
                record.Close();
            }

            return bValid;
        }

        /// <summary>
        /// Generates a message for every feature that has expired or will expire in the next 30 days.
        /// </summary>
        public string CheckLicenseExpirations()
        {
            string message = "";

            Dictionary<MisarioLicensePoint, LicensedItemStatus> items = _MisarioLicensing.LicensedItems;
            foreach (MisarioLicensePoint point in items.Keys)
            {
                LicensedItemStatus status = items[point];
                // Only items with a positive count are checked, so points with a zero count never
                // appear in the message.
                if (status.LicenseCount > 0)
                {
                    // TimeSpan.Days truncates toward zero. An expiration 29 days 23 hours away
                    // gives 29 and is reported as upcoming. One 12 hours in the past gives 0 and
                    // is also reported as upcoming rather than expired.
                    TimeSpan lasts = status.Expiration.Subtract(DateTime.Now);
                    if ((lasts.Days >= 0) && (lasts.Days < 30))
                    {
                        message += string.Format("{0} {1} {2}\n", 
                            MisarioLicensing.GetLicensePointDescription(point), "will expire on", 
                            status.Expiration.ToShortDateString());
                    }
                    // Past dates in years before 2012 are not reported, so only expirations from
                    // 2012 on produce an expired line.
                    if (lasts.Days < 0)
                        if (status.Expiration.Year >= 2012)
                            message += string.Format("{0} {1} {2}\n",
                                MisarioLicensing.GetLicensePointDescription(point), "expired on",
                                status.Expiration.ToShortDateString());
                }
            }

            // The contact sentence is appended only when at least one line was produced; otherwise
            // an empty string is returned.
            if (message != "")
                message += "\nPlease contact your Misario Sales representative to ensure continued functionality of your software installation.";

            return message;
        }

        public string GetLicenseeName()
        {
            if (_MisarioLicensing != null)
                return _MisarioLicensing.LicenseeName;

            return "N/A";
        }

        /// <summary>
        /// Returns an empty string for an unknown module or a missing status, and "never" when the
        /// expiration year is before 2000. Otherwise it returns the short date in the current
        /// culture.
        /// </summary>
        public string GetLicenseExpiration(string module)
        {
            string expiration = "";
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);

            if (point != MisarioLicensePoint.NoLicensedItem)
            {
                LicensedItemStatus status = _MisarioLicensing.GetLicensedItem(point);
                if (status != null)
                {
                    if (status.Expiration.Year < 2000)   
                        expiration = "never";
                    else
                        expiration = status.Expiration.ToShortDateString();
                }
            }

            return expiration;
        }

        /// <summary>
        /// Follows the expired branch of CheckLicenseExpirations: true only when Days is negative
        /// and the year is 2012 or later. For example, an expiration 20 hours ago gives Days 0 and
        /// returns false.
        /// </summary>
        public bool IsLicenseExpired(string module)
        {
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);

            if (point != MisarioLicensePoint.NoLicensedItem)
            {
                LicensedItemStatus status = _MisarioLicensing.LicensedItems[point];
                if (status != null)
                {
                    TimeSpan lasts = status.Expiration.Subtract(DateTime.Now);
                    if (lasts.Days < 0)
                        if (status.Expiration.Year >= 2012)
                            return true;
                }
            }

            return false;
        }

        public string GetLastRefresh()
        {
            if (_MisarioLicensing != null)
                return _MisarioLicensing.LastRefresh;

            return "N/A";
        }

        /// <summary>
        /// Uncounted licensed points return true without a session. Counted ones reuse a held
        /// session if it still refreshes; otherwise they take a new one when the available count is
        /// positive and the new License saves. Unknown or unlicensed modules return false.
        /// </summary>
        public bool GetLicense(string module, bool isDBConCurr)
        {
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);

            if (point != MisarioLicensePoint.NoLicensedItem)
            {
                LicensedItemStatus status = _MisarioLicensing.GetLicensedItem(point);

                if ((status != null) && (!status.IsCountedLicense) && (status.IsLicensed))
                    return true;

                if ((status != null) && (status.IsLicensed))
                {
                    // clear any expired licenses
                    ClearExpiredLicenses(module, isDBConCurr);

                    // A held session that fails Refresh is released and dropped, so the code below
                    // can Add a fresh one without hitting a duplicate key.
                    if (_Licenses.ContainsKey(point))
                    {
                        // Try to refresh to see if it's still valid...
                        if (_Licenses[point].Refresh(_MisarioLicensing))
                            return true;
                        else
                        {
                            // It seems somewhat stale...
                            _Licenses[point].Release();
                            _Licenses.Remove(point);
                        }

                    }
    


                    // GetAvailableLicenseCount runs the cleanup procedure again before it
                    // subtracts that procedure's result from the licensed count.
                    if (GetAvailableLicenseCount(module, isDBConCurr) > 0)
                    {
                        License license = new License(module);
                        license.Program = Program;
                        license.ComputerID = ComputerID;
                        // Save to DBase
                        if (license.Save(isDBConCurr ? null : _MisarioLicensing))
                        {
                            _Licenses.Add(point, license);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public string GetSessionID()
        {
            string sessionID = "";
            // The session ID comes only from the DI_View session. The "B" format wraps the Guid in
            // braces, and an empty string means no such session is held.
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString("DI_View");
            if ((point != MisarioLicensePoint.NoLicensedItem) && (_Licenses.ContainsKey(point)))
            {
                sessionID = _Licenses[point].ID.ToString("B");
            }

            return sessionID;
        }

        public bool IsEnabled(string module)
        {
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);
            if (point != MisarioLicensePoint.NoLicensedItem)
            {
                LicensedItemStatus status = _MisarioLicensing.GetLicensedItem(point);
                return status == null ? false : status.IsLicensed;
            }

            return false;
        }

        /// <summary>
        /// The cleanup runs even when no session was held for the module.
        /// </summary>
        public void ReleaseLicense(string module, bool isDBConCurr)
        {
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);
            if ((point != MisarioLicensePoint.NoLicensedItem) && (_Licenses.ContainsKey(point)))
            {
                _Licenses[point].Release();
                _Licenses.Remove(point);
            }

            // clear any expired licenses
            ClearExpiredLicenses(module, isDBConCurr);
        }

        /// <summary>
        /// If a Release throws, the remaining licenses in the loop are skipped, but the dictionary
        /// is still cleared, so no session stays tracked.
        /// </summary>
        public void ReleaseAll()
        {
            try
            {
                foreach (License license in _Licenses.Values)
                    license.Release();
            }
            catch (System.Exception error)
            {
                System.Console.WriteLine(error.Message);
            }
            _Licenses.Clear();
        }

        /// <summary>
        /// Returns the licensed count for the point minus the integer the cleanup procedure
        /// returns. For example, 5 licensed and a result of 2 gives 3. Unknown modules give 0. The
        /// result is not clamped, so it can be zero or negative.
        /// </summary>
        public int GetAvailableLicenseCount(string module, bool isDBConCurr)
        {
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);

            if (point != MisarioLicensePoint.NoLicensedItem)
            {
                int expiredSessionCount = ClearExpiredLicenses(module, isDBConCurr);

                int licesneCount = _MisarioLicensing.GetLicenseCount(point);

                int avail = licesneCount - expiredSessionCount;

                return avail;
            }

            return 0;
        }

        /// <summary>
        /// Returns the licensed count alone, without running the cleanup.
        /// </summary>
        public int GetTotalLicenseCount(string module)
        {
            MisarioLicensePoint point = _MisarioLicensing.LicensePointFromString(module);

            if (point != MisarioLicensePoint.NoLicensedItem)
            {
                return _MisarioLicensing.GetLicenseCount(point);
            }

            return 0;
        }

        /// <summary>
        /// Refreshes every held session. Unlike in GetLicense, a failed Refresh here keeps the
        /// session in _Licenses, and an exception ends the loop early.
        /// </summary>
        public void RefreshLicenses(bool isDBConCurr)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                foreach (License license in _Licenses.Values)
                    license.Refresh(isDBConCurr ? null : _MisarioLicensing);
            }
            catch (System.Exception error)
            {
                System.Console.WriteLine(error.Message);
            }

            sw.Stop();
        }

        /// <summary>
        /// Opens a modal dialog built from the current licensing object; the dialog's refresh
        /// button updates that same object.
        /// </summary>
        public void ShowLicenseInfoDialog()
        {
            LicensingInfoDialog dialog = new LicensingInfoDialog();
            dialog.SetLicenses(_MisarioLicensing);
            dialog.ShowDialog();
        }

        public void RefreshLicense()
        {
            if (_MisarioLicensing != null)
                _MisarioLicensing.RefreshLicense();
        }
        ///////////////////// private /////////////////////
        #region private

        int ClearExpiredLicenses(string module, bool isDBConCurr)
        {
            // The @sessLicenseID parameter is Guid.Empty when isDBConCurr is true or the licensing
            // object has no license ID. Otherwise that ID string is parsed as a Guid.
            Guid sessionID = (isDBConCurr || _MisarioLicensing.GetLicenseID() == null) ? Guid.Empty : new Guid(_MisarioLicensing.GetLicenseID());

            string proc = "EXEC spCleanSessions3 @Program, @Module, @compID, @sessLicenseID";
            dbConnection conn = new dbConnection();
            dbQueryParameters parameters = new dbQueryParameters();
            parameters.Add("@Program", SqlDbType.VarChar, _Program);
            parameters.Add("@Module", SqlDbType.VarChar, module);
            parameters.Add("@compID", SqlDbType.UniqueIdentifier, ComputerID);
            parameters.Add("@sessLicenseID", SqlDbType.UniqueIdentifier, sessionID);

            // The scalar result is cast to int and returned to callers such as
            // GetAvailableLicenseCount.
            return (int)conn.ExecuteScalar(proc, parameters);
        }
        #endregion


    }


}
