using System;
using System.Text.Json.Serialization;

namespace SolvoZo.AzureFunctions.OC.Data;

/// <summary>
/// Flags that indicate optional features of a particular instrument
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
[Flags]
public enum QuantumInstrumentFeatures 
{
    /// <summary>
    /// Zero means no optional features; with [Flags] it serializes as "None" through the string
    /// enum converter.
    /// </summary>
    None = 0,
    /// <summary>
    /// The instrument has a weather station
    /// </summary>
    Weather = 1,
    /// <summary>
    /// The instrument has I/O connections
    /// </summary>
    IOHat = 2,
    /// <summary>
    /// The instrument has a modem
    /// </summary>
    Modem = 4,
    /// <summary>
    /// The instrument has EMSOL attached
    /// </summary>
    Emsol = 8,
    /// <summary>
    /// AudioOnly is a separate bit, so it can be combined with any of the other feature flags.
    /// </summary>
    AudioOnly = 16
}

/// <summary>
/// Indicates a type of sensor to consider when reporting data to the API 
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SensorType
{
    /// <summary>
    /// Unknown is zero, so an unset or default SensorType reads as Unknown rather than Noise.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Noise sensor
    /// </summary>
    Noise = 1,
    /// <summary>
    /// Particulates and Gases sensor, including the Metos weather station
    /// </summary>
    ParticulatesGases = 2,
    /// <summary>
    /// Vibration Sensor
    /// </summary>
    Vibration = 3
}
