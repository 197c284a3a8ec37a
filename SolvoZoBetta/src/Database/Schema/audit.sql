-- The audit store database (Core.AuditStoreDatabase): the tables and columns that
-- Instrument/AuditStore.cs reads and writes. Run it once on a new file:
-- new DBConnection(file).ExecuteScript(text). Rows without UsesUtc hold local times.
CREATE TABLE Instrument (ID INT IDENTITY(1,1) PRIMARY KEY, Serial NVARCHAR(16), Type NVARCHAR(16), CPU NVARCHAR(32),
    OriginalType NVARCHAR(16), OriginalSerial NVARCHAR(16), CreationDate DATETIME, BoardRevision NVARCHAR(8), Version NVARCHAR(20),
    Capabilities IMAGE, Start DATETIME, [End] DATETIME);

CREATE TABLE Measurement (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, StartTime DATETIME, Duration INT,
    LAeq REAL, LCPeak REAL, LAFMax REAL, L10 REAL, L90 REAL, Flags TINYINT, UsesUtc BIT NOT NULL DEFAULT 0);
CREATE TABLE Calibration (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, [Time] DATETIME, Level REAL, Offset REAL, Temperature REAL,
    UsesUtc BIT NOT NULL DEFAULT 0);
CREATE TABLE [Shutdown] (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, [Time] DATETIME, UpTime INT, Reason INT,
    MinTemp REAL, MaxTemp REAL, MenuUsage INT, ViewUsage INT);
CREATE TABLE CapabilitiesChange (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, [Time] DATETIME, Serial NVARCHAR(16), Type NVARCHAR(16), Capabilities IMAGE);
CREATE TABLE FirmwareUpdate (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, [Time] DATETIME, Version NVARCHAR(20));
CREATE TABLE DebugAbnormalPacket (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, [Time] DATETIME, [Count] INT);
CREATE TABLE Exception (ID INT IDENTITY(1,1) PRIMARY KEY, Instrument INT, [Time] DATETIME, Address NVARCHAR(8), Message NVARCHAR(40));
