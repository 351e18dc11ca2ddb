/*
 * Shows one row per licensed item with its count, how many are still free and which computers use
 * it. SetLicenses must be called before the window is shown, because it stores the licensing
 * object and builds the rows. The refresh button runs RefreshLicense on a BackgroundWorker and
 * rebuilds the rows when the worker completes. The button stays disabled in between.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Imaging.Utility.Licensing
{
    /// <summary>
    /// Interaction logic for LicensingInfoDialog.xaml
    /// </summary>
    internal partial class LicensingInfoDialog : Window
    {
        private MisarioLicensing _MisarioLicensing;

        /// <summary>
        /// Rows shown in LstLicenses. UpdateLicenses clears and refills this same list instead of
        /// creating a new one.
        /// </summary>
        private List<LicenseEntry> _Licenses = new List<LicenseEntry>();

        public LicensingInfoDialog()
        {
            InitializeComponent();

            this.Title = "Misario Imaging Licenses";
            ActiveLicenses.Header = "Active Licenses";
            RefreshNotification.Text = "Updating licenses...";
            BtnRefresh.Content = "Refresh licenses";
            BtnClose.Content = "Close";
        }

        internal List<LicenseEntry> Licenses
        {
            get
            {
                return _Licenses;
            }
        }

        internal void SetLicenses(MisarioLicensing licensing)
        {
            _MisarioLicensing = licensing;
            UpdateLicenses();
        }

        /// <summary>
        /// Skips items that are not licensed or have no description. Counted items start with
        /// available equal to their count, while uncounted ones show "Enabled" and "-". The first
        /// matching point in usedLicenses supplies the computer list.
        /// </summary>
        private void UpdateLicenses()
        {
            if (_MisarioLicensing != null)
            {
                Dictionary<MisarioLicensePoint, string> usedLicenses = _MisarioLicensing.GetUsedLicenses();
                _Licenses.Clear();
                
                // Add our existing licenses
                Dictionary<MisarioLicensePoint, LicensedItemStatus> items = _MisarioLicensing.LicensedItems;

                foreach (MisarioLicensePoint point in items.Keys)
                {
                    LicensedItemStatus status = items[point];

                    if (status.IsLicensed)
                    {
                        // Ok, we WILL need to convert the point to our 'select-able' description
                        string desc = MisarioLicensing.GetLicensePointDescription(point);
                        if (desc != "")
                        {
                            LicenseEntry entry = new LicenseEntry();
                            entry.Description = desc;

                            if (status.IsCountedLicense)
                            {
                                entry.LicenseCount = status.LicenseCount.ToString();
                                entry.AvailLicenses = entry.LicenseCount;
                            }
                            else
                            {
                                entry.LicenseCount = "Enabled";
                                entry.AvailLicenses = "-";
                            }
                            
                            // Any computers on this license?
                            if (usedLicenses != null)
                            {
                                foreach (MisarioLicensePoint usedPoint in usedLicenses.Keys)
                                {
                                    if (point == usedPoint)
                                    {
                                        // Found it! Update our computers and our available licenses!
                                        entry.Computers = usedLicenses[usedPoint];
                                        // For counted items, available is the count minus the
                                        // number of comma-separated computer names, floored at 0.
                                        // A count of 5 with "A,B" gives 3, and a count of 1 with
                                        // "A,B" gives 0. Uncounted items that appear in use show
                                        // "0" available instead of "-".
                                        int avail = status.IsCountedLicense ? int.Parse(entry.AvailLicenses) - entry.Computers.Split(',').Count() : 0;
                                        if (avail < 0)
                                            avail = 0;
                                        entry.AvailLicenses = entry.LicenseCount == "Enabled" ? "0" : avail.ToString();
                                        break;
                                    }
                                }
                            }

                            _Licenses.Add(entry);
                        }
                    }
                }

                LstLicenses.ItemsSource = _Licenses;
                LstLicenses.InvalidateVisual();
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (_MisarioLicensing != null)
            {
                // ItemsSource is cleared before Items.Clear, since WPF does not allow Items to be
                // changed while ItemsSource is set.
                LstLicenses.ItemsSource = null;
                LstLicenses.Items.Clear();
                RefreshNotification.Visibility = System.Windows.Visibility.Visible;
                // The button stays disabled until the worker completes, so this window runs only
                // one refresh at a time.
                BtnRefresh.IsEnabled = false;
                this.InvalidateVisual();

                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                worker.RunWorkerAsync();
            }
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            _MisarioLicensing.RefreshLicense();
        }

        /// <summary>
        /// Runs after RefreshLicense returns and rebuilds the rows from the refreshed data. An
        /// exception thrown in DoWork arrives in e.Error, which is not read here.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BtnRefresh.IsEnabled = true;
            RefreshNotification.Visibility = System.Windows.Visibility.Collapsed;
            UpdateLicenses();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    /// <summary>
    /// Row model for the list. Every value is a string, so "Enabled" and "-" can share the same
    /// columns as numbers.
    /// </summary>
    internal class LicenseEntry
    {
        public string Description { get; set; }
        public string LicenseCount { get; set; }
        public string AvailLicenses { get; set; }
        public string Computers { get; set; }
    }
}
