/*
 * Declares an instrument's contract: identity and state properties, connection control, clock,
 * live data, calibration, memory and downloads. DownloadMeasurements returns nothing, so download
 * progress and completion are declared as events, as is live data.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using System;
using System.Collections.Generic;

namespace SolvoZo.API
{
    public interface IInstrument
    {
        event EventHandler<LiveDataEventArgs> LiveDataReceived;
        event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;
        event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        event EventHandler Disconnected;
        string SerialNumber { get; }
        Version FirmwareVersion { get; }
        string Name { get; }
        string ModelNumber { get; }
        GpsPosition Location { get; }
        string InstrumentTypeName { get; }
        string ConnectionTypeName { get; }
        bool IsConnected { get; }
        bool IsBusy { get; }
        /// <summary>
        /// Unlike the read-only state flags above, recording, pause and audio recording are
        /// settable.
        /// </summary>
        bool IsRecordingData { get; set; }
        bool IsMeasurementPaused { get; set; }
        bool IsRecordingAudio { get; set; }

        IList<string> SupportedLiveDataTypes { get; }
        IList<string> SupportedMeasurementTypes { get; }
        bool IsCalibrationSupported { get; }

        void Connect();
        void Disconnect();
        DateTime GetClock();
        DateTime SetClock(DateTime time);
        /// <summary>
        /// Takes live data type names as strings; SupportedLiveDataTypes exposes the names the
        /// instrument reports.
        /// </summary>
        void StartLiveData(IList<string> types);
        void StopLiveData();
        bool Calibrate(CalibrationType type, CalibrationCorrectionType correctionType);
        void Restart();
        bool ClearMemory();
        /// <summary>
        /// Takes a measurement type string plus a time range; SupportedMeasurementTypes exposes the
        /// type names.
        /// </summary>
        void DownloadMeasurements(string measurementType, DateTime startTime, DateTime endTime);
        void GetPreviousMeasurement(string[] MeasurementValues);
        PeripheralStatus GetPeripheralStatus();
        Settings GetSettings();
    }
}
