/*
 * Declares the asynchronous calls a hub server answers for an instrument. They cover authorisation
 * by serial and auth key, schedule and identity queries, clock, measurement, audio and live-data
 * start and stop, settings, download jobs, calibration and maintenance commands, camera status and
 * the track category. Most commands report success as a bool, download starts and finds return a
 * Guid, and queries return typed response objects. Notifications of matching kinds, such as live
 * data and download progress, are declared separately in ICommandClient.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using SolvoZo.Ics.Data;
using SolvoZo.Ics.Pi.Cameras.Models;
using SolvoZo.Ics.Pi.Instruments;
using SolvoZo.ReportServer.Events;

namespace SolvoZo.Ics.Hubs;

public interface ICommandServer
{
    /// <summary>
    /// Both calls take the instrument serial together with its auth key and return only a bool.
    /// </summary>
    Task<bool> AllowInstrument(string serial, string authKey);
    Task<bool> CheckInstrumentConnection(string serial, string authKey);

    Task<DownloadSchedule> GetDownloadSchedule();
    Task<bool> SetDownloadSchedule(DownloadSchedule schedule);

    Task<MeasurementSchedule> GetMeasurementSchedule();

    Task<string> GetModelNumber();
    Task<string> GetFirmwareVersion();
    Task<string> GetDescription();
    Task<GpsPosition> GetLocation();
    Task<DateTime> GetLastFactoryCalibration();
    Task<double> GetCalibrationOffset();
    Task<MDVSResponse> GetModelDescriptionVersionAndStatus();

    Task<string> GetImage(int size);
    Task<string[]> GetSupportedMeasurements();
    Task<string[]> GetSupportedLiveData();
    Task<SMLDResponse> GetSupportedMeasurementsAndLiveData();
    Task<InstrumentStatus> GetInstrumentStatus();
    Task<PeripheralStatus> GetPeripheralStatus();
    Task<DateTime> GetClock();
    Task<bool> SetClock(DateTime time);
    Task<bool> StartMeasurement();
    Task<bool> StopMeasurement();
    Task<bool> StartAudio();
    Task<bool> StopAudio();
    /// <summary>
    /// Settings travel in three forms: raw bytes, a JSON string, and a ModelInfo paired with a
    /// string for the Quantum calls.
    /// </summary>
    Task<byte[]> GetSettings();
    Task<bool> SetSettings(byte[] settings);
    Task<string> GetJsonSettings();
    Task<bool> SetJsonSettings(string settings);
    Task<(ModelInfo, string)> GetQuantumSettings();
    Task<bool> SetQuantumSettings(ModelInfo mi, string settings);

    Task<bool> StartLiveData(IList<string> types);
    Task<bool> StopLiveData();
    Task<LiveDataHistory[]> GetLiveDataHistory();
    Task<bool> ChangeLiveData(IList<string> types);

    Task<bool> StartLiveAudio();
    Task<bool> StopLiveAudio();

    /// <summary>
    /// Each of the three job kinds has a Find and a Start call, both returning a Guid. The status
    /// and result queries below take a DownloadJob.
    /// </summary>
    Task<Guid> FindTimedDownload(TimedDownloadJob job);
    Task<Guid> FindLimitedDownload(LimitedDownloadJob job);
    Task<Guid> FindDownload(DownloadJob job);
    Task<Guid> StartTimedDownload(TimedDownloadJob job);
    Task<Guid> StartLimitedDownload(LimitedDownloadJob job);
    Task<Guid> StartDownload(DownloadJob job);
    Task<DownloadJobProgress> GetDownloadStatus(DownloadJob job);
    Task<bool> HasDownloadResults(DownloadJob job);
    Task<string> GetDownloadResults(DownloadJob job);
    Task<bool> CancelDownload();
    Task<IList<DownloadJobResult>> GetRecentDownloads();
    Task<DownloadJobProgress> GetCurrentDownloadStatus();

    Task<bool> StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType);
    Task<bool> CancelCalibration();

    Task<bool> SettingsChanged();
    Task<bool> Restart();
    Task<bool> Identify();
    Task<bool> ResetMovingAverage();
    Task<bool> RebootQuantum();
    Task<bool> RestartService();
    /// <summary>
    /// The named tuple reports the serial and USB checks separately, so a caller can tell which one
    /// failed.
    /// </summary>
    Task<(bool SerialFailed, bool UsbFailed)> CheckSerialAndUsb();
    Task<bool> ClearMemory();
    Task<bool> NewEvent(QuantumEventMessage quantumEvent);

    Task<Dictionary<string, SystemReadyResponse>> CameraStatus();

    // Track Category
    Task<(bool state, string category)> GetTrackCategory();
}
