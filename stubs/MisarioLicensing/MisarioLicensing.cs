// Stand-in for MisarioLicensing, the client of the maker's licence service, which can't be had.
// It always refuses: every licence point it knows is not licensed, with no licences, no licence
// ID and no expiration, and a refresh changes nothing. Only the members Imaging.Utility calls.
using System;
using System.Collections.Generic;

namespace Imaging.Utility.Licensing
{
    public enum MisarioLicensePoint
    {
        NoLicensedItem,
        DI_View
    }

    public class LicensedItemStatus
    {
        public int LicenseCount { get; set; }
        public DateTime Expiration { get; set; }
        public bool IsCountedLicense { get; set; }
        public bool IsLicensed { get; set; }
    }

    public class MisarioLicensing
    {
        private readonly Dictionary<MisarioLicensePoint, LicensedItemStatus> _LicensedItems = new Dictionary<MisarioLicensePoint, LicensedItemStatus>
        {
            { MisarioLicensePoint.DI_View, new LicensedItemStatus { LicenseCount = 0, Expiration = DateTime.MinValue, IsCountedLicense = true, IsLicensed = false } }
        };

        public Dictionary<MisarioLicensePoint, LicensedItemStatus> LicensedItems
        {
            get { return _LicensedItems; }
        }

        public string LicenseeName
        {
            get { return "Not licensed"; }
        }

        public string LastRefresh
        {
            get { return "Never"; }
        }

        public static string GetCustomerID()
        {
            return "";
        }

        public static string GetLicensePointDescription(MisarioLicensePoint point)
        {
            return point == MisarioLicensePoint.DI_View ? "Imaging View" : "";
        }

        /// <summary>
        /// The point whose name is given; NoLicensedItem for any other text.
        /// </summary>
        public MisarioLicensePoint LicensePointFromString(string point)
        {
            return Enum.IsDefined(typeof(MisarioLicensePoint), point) ? (MisarioLicensePoint)Enum.Parse(typeof(MisarioLicensePoint), point) : MisarioLicensePoint.NoLicensedItem;
        }

        public LicensedItemStatus GetLicensedItem(MisarioLicensePoint point)
        {
            LicensedItemStatus status;
            return _LicensedItems.TryGetValue(point, out status) ? status : null;
        }

        public int GetLicenseCount(MisarioLicensePoint point)
        {
            return 0;
        }

        public string GetLicenseID()
        {
            return null;
        }

        /// <summary>
        /// The licence service can't be reached, so the licences stay refused.
        /// </summary>
        public void RefreshLicense()
        {
        }

        public Dictionary<MisarioLicensePoint, string> GetUsedLicenses()
        {
            return new Dictionary<MisarioLicensePoint, string>();
        }
    }
}
