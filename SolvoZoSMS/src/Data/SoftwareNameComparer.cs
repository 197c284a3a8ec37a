using System.Collections.Generic;

namespace SolvoZo.SMS.Data
{
    /// <summary>
    /// Class for comparing software names.
    /// </summary>
    class SoftwareNameComparer : IEqualityComparer<SoftwareInfo>
    {
        /// <summary>
        /// Determines if two <c>SoftwareInfo</c>s are the same, by name.
        /// </summary>
        /// <param name="x">First <c>SoftwareInfo</c> to compare.</param>
        /// <param name="y">Second <c>SoftwareInfo</c> to compare.</param>
        /// <returns>True is the names are the same, false if not.</returns>
        public bool Equals(SoftwareInfo x, SoftwareInfo y)
        {
            if (x == null && y == null) return true;
            if (x == null && y != null || x != null && y == null) return false;
            // Two nulls are equal; exactly one null is not. Beyond that only Name counts, compared
            // ordinally and case-sensitively, so "App" and "app" differ.
            return x.Name.Equals(y.Name);
        }

        /// <summary>
        /// Retrieves the hash code of a <c>SoftwareInfo</c>, using the name.
        /// </summary>
        /// <param name="obj">The <c>SoftwareInfo</c> to retrieve.</param>
        /// <returns>The hash code.</returns>
        public int GetHashCode(SoftwareInfo obj)
        {
            // Hashes only Name, so items that Equals treats as equal always get the same hash.
            return obj.Name.GetHashCode();
        }
    }

}
