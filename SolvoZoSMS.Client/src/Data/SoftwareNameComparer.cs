/*
 * Compares SoftwareInfo objects by Name alone, so sets and Distinct treat entries with the same
 * name as duplicates.
 */
using System.Collections.Generic;

namespace SolvoZo.SMS.Data {
    internal class SoftwareNameComparer : IEqualityComparer<SoftwareInfo> {
        /// <summary>
        /// Two nulls are equal and one null is unequal, but a null Name on x throws.
        /// </summary>
        public bool Equals(SoftwareInfo x, SoftwareInfo y) {
            if (x == null && y == null)
                return true;
            if (x == null && y != null || x != null && y == null)
                return false;

            return x.Name.Equals(y.Name);
        }

        public int GetHashCode(SoftwareInfo obj) => obj.Name.GetHashCode();
    }
}
