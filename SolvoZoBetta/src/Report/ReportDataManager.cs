/*
 * A process-wide registry of report data, keyed by report id together with the runtime type name
 * of the data. Ids come from CreateId, and each report can hold one entry per data type. All
 * access goes through one lock. Entries older than 30 minutes are removed whenever Add is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Report
{
    /// <summary>
    /// Class to handle ReportData instances provided by reports and allow complex reports to share the data.
    /// </summary>
    public static class ReportDataManager
    {
        /// <summary>
        /// Ids start at 1.
        /// </summary>
        private static int nextReportId = 1;
        private static Dictionary<ReportDataKey, ReportData> dataDict = new Dictionary<ReportDataKey, ReportData>();
        private static object lockObj = new object();

        private class ReportDataKey : IEquatable<ReportDataKey>
        {
            public ReportDataKey(int id, string dataSource)
            {
                Id = id;
                DataSource = dataSource;
                CreationDate = DateTime.Now;
            }

            /// <summary>Unique report identifier</summary>
            public int Id { get; set; }

            /// <summary>Type of data in the report</summary>
            public string DataSource { get; set; }

            /// <summary>
            /// CreationDate is left out of the hash and of equality, so a key built later for a
            /// lookup still matches the stored one; only Cleanup reads it.
            /// </summary>
            public DateTime CreationDate { get; set; }

            public override int GetHashCode()
            {
                return (17 * 23 + Id.GetHashCode()) * 23 + (DataSource != null ? DataSource.GetHashCode() : 0);
            }

            public bool Equals(ReportDataKey other)
            {
                if (other == null)
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                return Id == other.Id && Equals(DataSource, other.DataSource);
            }

            public override bool Equals(object obj)
            {
                var other = obj as ReportDataKey;
                if (other == null) { return false; }
                return Equals(other);
            }
        }

        public static int CreateId()
        {
            lock (lockObj)
            {
                // Returns 1 up to int.MaxValue - 1 and then starts again at 1, so int.MaxValue
                // itself is never handed out.
                if (nextReportId == int.MaxValue)
                {
                    nextReportId = 1;
                }
                return nextReportId++;
            }
        }

        public static T Get<T>(int reportId) where T : ReportData
        {
            // The key is T's simple type name, so only data added with exactly type T is found. A
            // missing entry throws KeyNotFoundException from the dictionary indexer.
            var key = typeof(T).Name;
            lock (lockObj)
            {
                return dataDict[new ReportDataKey(reportId, key)] as T;
            }
        }

        public static IList<ReportData> GetAll(int reportId)
        {
            lock (lockObj)
            {
                return dataDict.Where(x => x.Key.Id == reportId).Select(x => x.Value).ToList();
            }
        }

        public static void Add(int reportId, ReportData data)
        {
            // Cleanup takes the lock on its own before this one does. Adding the same id and data
            // type twice throws ArgumentException from Dictionary.Add.
            Cleanup();
            var key = data.GetType().Name;
            lock (lockObj)
            {
                dataDict.Add(new ReportDataKey(reportId, key), data);
            }
        }

        public static bool Contains(int reportId)
        {
            lock (lockObj)
            {
                // True if data of any type is stored under this id.
                return dataDict.Any(x => x.Key.Id == reportId);
            }
        }

        private static void Cleanup()
        {
            lock (lockObj)
            {
                // The list snapshot lets entries be removed without changing the dictionary while
                // it is being enumerated. An entry created 31 minutes before this call is removed,
                // while one created 29 minutes before stays.
                foreach (var kvp in dataDict.Where((x) => x.Key.CreationDate.AddMinutes(30) < DateTime.Now).ToList())
                {
                    dataDict.Remove(kvp.Key);
                }
            }
        }
    }
}
