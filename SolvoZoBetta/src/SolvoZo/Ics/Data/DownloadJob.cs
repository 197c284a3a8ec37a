/*
 * Describes download requests and decides when two requests ask for the same data. The base job is
 * identified by Serial and Type. The timed job adds a start and end time, and the limited job adds
 * ID lists. Each override first requires the other job to be of its own type, then compares its
 * extra fields together with the base ones. DownloadJobResult holds a time, one slot for each kind
 * of job and an integer count per string key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Ics.Data
{
    /// <summary>
    /// A download of one kind of record (Type, e.g. "Measurement") from one instrument (Serial).
    /// </summary>
    public class DownloadJob
    {
        public string Serial { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// True when the job asks for the same download as this one.
        /// </summary>
        public virtual bool CompareDownload(DownloadJob job)
        {
            // Uses plain string equality, so two jobs whose Serials are both null match each
            // other.
            return job != null && Serial == job.Serial && Type == job.Type;
        }
    }

    public class TimedDownloadJob : DownloadJob
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public override bool CompareDownload(DownloadJob job)
        {
            var tempJob = job as TimedDownloadJob;
            // Only another TimedDownloadJob can match here, and a plain DownloadJob gives false
            // even with equal Serial and Type.
            if (tempJob == null) return false;

            return StartTime == tempJob.StartTime && EndTime == tempJob.EndTime && base.CompareDownload(job);
        }
    }

    public class LimitedDownloadJob : DownloadJob
    {
        public IList<long> IdList { get; set; }
        public IList<int> SubIdList { get; set; }

        public override bool CompareDownload(DownloadJob job)
        {
            var tempJob = job as LimitedDownloadJob;
            if (tempJob == null) return false;

            if (!base.CompareDownload(job)) return false;

            // The lists match when both are null, or when both are set and hold equal elements in
            // the same order, so [1,2] and [2,1] differ.
            if (IdList != null && tempJob.IdList != null)
            {
                if (!IdList.SequenceEqual(tempJob.IdList)) return false;
            }
            else if (IdList != tempJob.IdList)//one is null and the other is not!
                return false;

            // SubIdList follows the same null and order rules as IdList.
            if (SubIdList != null && tempJob.SubIdList != null)
                return SubIdList.SequenceEqual(tempJob.SubIdList);

            return SubIdList == tempJob.SubIdList;
        }
    }

    public class DownloadJobResult
    {
        public DateTime Time { get; set; }

        public DownloadJob BasicJob { get; set; }
        public LimitedDownloadJob LimitedJob { get; set; }
        public TimedDownloadJob TimedJob { get; set; }

        public Dictionary<string, int> RecordCount { get; set; }
    }

}
