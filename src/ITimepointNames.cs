namespace Imaging.Utility
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// COM contract. Indexes refer to a list ordered newest first, so MoveUP needs an index above 0
    /// and MoveDOWN needs one below count minus one.
    /// </summary>
    [Guid("D8F5ECE8-6E03-4772-B48B-EF66E0454335")]
    [ComVisible(true)]
    public interface ITimepointNames
    {
        // Loads the timepoint names
        bool LoadTimepointNames();

        // Gets timepoints count
        int GetTimepointsCount();

        // Gets timepoint name for given index
        string GetTimepointName(int index);

        // Removes an existing timepoint name
        void RemoveTimepointName(int index);

        // Adds a new timepoint name
        void AddNewTimepointName(string tpName);

        // Moves the timepoint up
        void MoveUP(int index);

        // Moves the timepoint down
        void MoveDOWN(int index);
    }
}
