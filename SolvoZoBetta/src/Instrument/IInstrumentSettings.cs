/*
 * Declares a settings contract that receives a Telerik RadWindow parent through Initialize. It
 * covers load, save, file backup and restore, cloud restore, memory clearing and close, and sits
 * alongside the calibration and download enums.
 */
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.Instrument;

public interface IInstrumentSettings
{
    void Initialize(RadWindow parentWindow);
    void Load();
    void Save();
    bool HasBackupRestore { get; }
    void Backup(string fileName);
    void Restore(string fileName);
    void RestoreCloud();
    void ClearMemory();
    void Close();
    void Update();
}

public enum CalibrationType
{
    Actuator,
    Acoustic,
    External
}

public enum CalibrationCorrectionType
{
    Correct,
    Check
}

public enum DownloadStatus
{
    Preparing,
    Downloading,
    Processing
}
