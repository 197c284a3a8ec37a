-- The measurement database (data.squid): the tables and columns that 004's SQL reads and writes
-- (DBConnection, MeasurementManager, MtpDatabaseHelper, LeqFile, the audio rows) and 001's
-- AddReport. Run it once on a new file: new DBConnection(file).ExecuteScript(text).
-- Link columns that are read as numbers hold 0 for "none".
CREATE TABLE Info (Name NVARCHAR(50) NOT NULL PRIMARY KEY, Value NVARCHAR(255));

CREATE TABLE Instrument (ID INT IDENTITY(1,1) PRIMARY KEY, Serial NVARCHAR(50), Type NVARCHAR(50));

CREATE TABLE Place (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), Notes NTEXT, Picture IMAGE);
CREATE TABLE Person (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), Identifier NVARCHAR(50), Notes NTEXT, Picture IMAGE);
CREATE TABLE Project (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), ParentProject INT NOT NULL DEFAULT 0, Notes NTEXT, Picture IMAGE);

CREATE TABLE Calibration (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Instrument NVARCHAR(50), [Time] DATETIME, UsesUtc BIT, ParameterData NTEXT);
CREATE TABLE CalibrationValue (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Measurement BIGINT, Name NVARCHAR(50), Value NVARCHAR(50), Units NVARCHAR(20), ParameterData NTEXT);

CREATE TABLE Measurement (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Instrument NVARCHAR(50), StartTime DATETIME, EndTime DATETIME,
    SequenceNum BIGINT, Name NVARCHAR(100), Place INT NOT NULL DEFAULT 0, Person INT NOT NULL DEFAULT 0, Project INT NOT NULL DEFAULT 0,
    CalibrationBefore BIGINT NOT NULL DEFAULT 0, CalibrationAfter BIGINT NOT NULL DEFAULT 0, UsesUtc BIT, Deleted BIT NOT NULL DEFAULT 0, ParameterData NTEXT);
CREATE TABLE MeasurementValue (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Measurement BIGINT, Name NVARCHAR(200), Value NVARCHAR(200), Units NVARCHAR(20), ParameterData NTEXT);

CREATE TABLE TimeHistory (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Measurement BIGINT, Instrument INT, StartTime DATETIME, EndTime DATETIME,
    Name NVARCHAR(50), Units NVARCHAR(20), StorageRate REAL, Data IMAGE, ParameterData NTEXT);
CREATE TABLE TimeHistorySegment (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Event BIGINT, Name NVARCHAR(50), Units NVARCHAR(20), Data IMAGE, ParameterData NTEXT);
CREATE TABLE TimeHistoryMarker (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Measurement BIGINT, Instrument INT, Name NVARCHAR(100), Type NVARCHAR(50),
    StartTime DATETIME, EndTime DATETIME, ParameterData NTEXT);
CREATE TABLE THAudioMarker (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Measurement BIGINT, Name NVARCHAR(100), Type NVARCHAR(50),
    StartTime DATETIME, EndTime DATETIME, ParameterData NTEXT);

-- Filename names the clip's wave file; AudioManager keeps the file in the audio folder.
CREATE TABLE Audio (ID BIGINT IDENTITY(1,1) PRIMARY KEY, Measurement BIGINT, StartTime DATETIME, EndTime DATETIME, Filename NVARCHAR(260), ParameterData NTEXT);

CREATE TABLE GroupTab (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), Notes NTEXT, Favourite BIT NOT NULL DEFAULT 0, UniqueId UNIQUEIDENTIFIER);
CREATE TABLE GroupLink (ID INT IDENTITY(1,1) PRIMARY KEY, GroupID INT, Measurement BIGINT);

CREATE TABLE ReportCategory (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100));
CREATE TABLE Report (ID INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(100), Description NVARCHAR(255), Details NTEXT, Filename NVARCHAR(260), Category INT);
