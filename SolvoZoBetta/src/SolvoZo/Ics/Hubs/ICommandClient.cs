/*
 * Declares asynchronous callbacks to a connected client: status and error text, instrument status,
 * timestamped live acoustic values, raw live audio bytes, the calibration outcome with its
 * correction, download progress, weather readings and track events.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Ics.Data;

namespace SolvoZo.Ics.Hubs;

public interface ICommandClient
{
    Task StatusChanged(string status);
    Task Error(string status);
    Task InstrumentStatusChanged(InstrumentStatus status);
    Task LiveDataChanged(DateTime time, IList<AcousticValue> data);
    Task LiveAudioReceived(byte[] data);
    Task CalibrationComplete(bool success, string status, float correction);
    Task DownloadStatusChanged(DownloadStatusEnum status, double progress);
    Task WeatherDataChanged(DateTime time, double windSpeed, int windDirection, double temperature, double pressure, int humidity, double precipitation);
    Task NewTrackEventAvailable(DateTime time);
    Task TrackCategoryChanged(DateTime time, string oldCategory, string newCategory);
}
