-- The schema a reference database has before the first migration (InitialMREMigration, 201506151300) runs:
-- the tables the migrations rename, read from and alter without creating them. Every later table and
-- column, and the reference data, come from the migrations, which run when a database is created from it.
CREATE TABLE TileSets (
  Id BLOB NOT NULL PRIMARY KEY,
  SemType TEXT NOT NULL,
  BeamVoltageKeV REAL NOT NULL,
  XRayDetectorModel TEXT NOT NULL,
  MnFWHMKeV REAL NULL,
  PixelSizeMicrons REAL NOT NULL,
  EdsPixelSpacingMicrons REAL NULL,
  BackgroundBseThreshold REAL NULL,
  BseDwellTimeMicroseconds REAL NULL,
  EdsDwellTimeMilliseconds REAL NULL,
  TileWidthMicrons REAL NULL,
  TileHeightMicrons REAL NULL,
  TileWidthPixels INTEGER NULL,
  TotalHorizontalMicrons REAL NULL,
  TotalVerticalMicrons REAL NULL,
  ClassifiedDate DATETIME NULL,
  SurveyDescription TEXT NULL,
  SampleDescription TEXT NULL,
  MineralogyProject TEXT NULL,
  SampleWeight REAL NOT NULL DEFAULT 0,
  StitchInformation TEXT NULL
);
CREATE TABLE XrayPositionRecords (
  Id BLOB NOT NULL PRIMARY KEY,
  TileSetId BLOB NOT NULL REFERENCES TileSets(Id) ON DELETE CASCADE ON UPDATE CASCADE,
  TileX INTEGER NOT NULL,
  TileY INTEGER NOT NULL,
  PositionX INTEGER NOT NULL,
  PositionY INTEGER NOT NULL,
  RepresentedRegionBounds_MinX INTEGER NOT NULL,
  RepresentedRegionBounds_MaxX INTEGER NOT NULL,
  RepresentedRegionBounds_MinY INTEGER NOT NULL,
  RepresentedRegionBounds_MaxY INTEGER NOT NULL,
  RepresentedRegionMask BLOB NULL
);
CREATE TABLE XRayRecords (
  Id BLOB NOT NULL PRIMARY KEY,
  EnergyPerChannelKeV REAL NOT NULL,
  ZeroChannel INTEGER NOT NULL,
  ChannelData BLOB NOT NULL,
  RealTime REAL NULL,
  LiveTime REAL NULL,
  CuCountRate REAL NULL,
  CalibrationAbs REAL NULL,
  SigmaAbs REAL NULL,
  SigmaLin REAL NULL
);
CREATE INDEX IX_XRayPositionRecords_TileSetId_TileY_TileX_PositionY_PositionX ON XrayPositionRecords (TileSetId, TileY, TileX, PositionY, PositionX);
CREATE TABLE TileSetResults (
  Id BLOB NOT NULL PRIMARY KEY,
  TileSet_Id BLOB NOT NULL REFERENCES TileSets(Id) ON DELETE CASCADE ON UPDATE CASCADE,
  PorosityThreshold INTEGER NOT NULL,
  BseData BLOB NULL
);
CREATE TABLE PixelClassifications (
  Id BLOB NOT NULL PRIMARY KEY REFERENCES XrayPositionRecords(Id) ON DELETE CASCADE ON UPDATE CASCADE,
  AnalysisConfidence REAL NULL,
  CountRate REAL NULL
);
