namespace Imaging.Utility
{
    using System;

    /// <summary>
    /// Settings of this workstation.
    /// </summary>
    public static class MisarioSettings
    {
        /// <summary>
        /// This machine's name.
        /// </summary>
        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }
    }
}
