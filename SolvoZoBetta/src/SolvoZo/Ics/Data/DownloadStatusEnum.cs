/*
 * Download job states: queued, two in-progress stages, and four finished outcomes.
 */
namespace SolvoZo.Ics.Data;

public enum DownloadStatusEnum
{
    Unknown,
    Queued,
    InProgressDownloading,
    InProgressProcessing,
    FinishedComplete,
    FinishedPartial,
    FinishedError,
    FinishedNoData
}
