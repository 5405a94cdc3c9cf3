/*
 * Looks up X-ray spectra and classification results for points given in stitched image
 * coordinates. A global point is mapped to the tile that contains it and to a position within that
 * tile, then matched to a MeasuredPoint through a read-only database context. Exact lookups match
 * tile and position only. Representative lookups fall back to a point whose represented region
 * contains the position, using its mask to choose among several. A spectrum that is not yet loaded
 * is read from the X-ray store and attached to the measured point. Availability checks skip the
 * entity context and use a prepared SQLite command on a transaction opened in the constructor, and
 * Dispose releases all of it.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using static Rendario.Applications.WelterenMineral.BasicTypes.Models.Recipe;

namespace WelterenMineralModel.Classification.Maps
{
	public sealed class SpatialXRayData : ISpatialXRayData
	{
		private readonly IXRayDbContext _db;
		private readonly StitchInformation _stitchInformation;
		private readonly IXrayIO _xrayIO;
		private readonly SQLiteConnection _sqliteConnection;
		private SQLiteTransaction _sqliteTransaction;
		private SQLiteCommand _sqliteIsDataAvailableCommand;
		private SQLiteParameter _sqliteIsDataAvailableTileY;
		private SQLiteParameter _sqliteIsDataAvailableTileX;
		private SQLiteParameter _sqliteIsDataAvailablePositionY;
		private SQLiteParameter _sqliteIsDataAvailablePositionX;

		/// <summary>
		/// Yields 1 if a MeasuredPoints row has the given tile and position and 0 otherwise. The
		/// four ? placeholders bind by position as TileY, TileX, PositionY, PositionX, which is the
		/// order the parameters are added in InitializeIsDataAvailableAtCommand.
		/// </summary>
		private const string IsDataAvailableSqlCommand = @"SELECT CASE WHEN (EXISTS (
                                                                SELECT 1 AS [C1]
                                                                FROM   [MeasuredPoints] AS [Extent1]
                                                                WHERE [Extent1].[TileY] = ? AND  [Extent1].[TileX] = ?
                                                                AND [Extent1].[PositionY] = ? AND [Extent1].[PositionX] = ?
                                                                )) THEN 1 ELSE 0 END AS [C1]
                                                            FROM (SELECT 1 AS X) AS [SingleRowTable1]";

		/// <summary>
		/// Throws InvalidOperationException when the tile set id is not found. If any step throws
		/// before opened is set, the finally block calls Dispose, which null-checks each field, so
		/// whatever was created so far is released.
		/// </summary>
		public SpatialXRayData(IXRayDbContextFactory dbConnectionFactory, IXrayIO xrayIO, Guid tileSetId)
		{
			bool opened = false;
			try
			{
				_xrayIO = xrayIO;
				// Besides the context, Connect hands out the raw SQLite connection that the
				// availability command later runs on.
				_db = dbConnectionFactory.Connect(DbConnectMode.ReadOnly, out _sqliteConnection);
				var tileSet = _db.TileSets.Find(tileSetId);
				if (tileSet == null)
				{
					throw new InvalidOperationException($"Attempt to create an XRayReader for a tile set that can't be found: {tileSetId}");
				}
				_stitchInformation = _db.GetStitchInformation(tileSet);

				// This must follow Connect, because it begins a transaction on _sqliteConnection.
				InitializeIsDataAvailableAtCommand();
				opened = true;
			}
			finally
			{
				if (!opened)
				{
					Dispose();
				}
			}
		}

		public string SemType => _xrayIO.SemType;

		/// <summary>
		/// Passing false means only a measured point at exactly this tile and position is returned,
		/// with no fallback to represented regions.
		/// </summary>
		public ISpectrum GetSpectrumAtExactPoint(Point point)
		{
			return FindSpectrum(point, false, out _, out _, out _);
		}

		public long TotalSpectraStored => _xrayIO.SpectraCount;

		public ISpectrum GetSpectrumRepresentingPoint(Point point, out Point xrayPosition)
		{
			return GetSpectrumRepresentingPoint(point, out xrayPosition, out _, out _);
		}

		public ISpectrum GetSpectrumRepresentingPoint(Point point, out Point xrayPosition, out Guid? parentParticleId, out Guid? measuredPointId)
		{
			return FindSpectrum(point, true, out xrayPosition, out parentParticleId, out measuredPointId);
		}
		/// <summary>
		/// Returns null when no measured point is found, and measuredPointId then stays null.
		/// </summary>
		private ISpectrum FindSpectrum(Point point, bool matchRepresentedRegion, out Point xrayPosition, out Guid? parentParticleId,
			out Guid? measuredPointId)
		{
			measuredPointId = null;
			var result = GetMeasuredPoint(point, matchRepresentedRegion, out xrayPosition, out parentParticleId);
			if (result == null)
				return null;
			measuredPointId = result.Id;
			return result.MeasuredSpectrum;
		}

		private MeasuredPoint GetMeasuredPoint(Point point, bool matchRepresentedRegion, out Point xrayPosition, out Guid? parentParticleId)
		{
			parentParticleId = null;
			// A null tile means the point lies outside every tile, so there is nothing to look up.
			var tile = _stitchInformation.GetTileContaining(point);
			if (tile == null)
			{
				xrayPosition = default;
				return null;
			}
			var positionWithinTile = tile.PositionWithinTileFromGlobalPosition(point);

			var measuredPoint = _db.MeasuredPointsLookup
				.Where(x => x.TileY == tile.TileId.Y && x.TileX == tile.TileId.X && x.PositionY == positionWithinTile.Y && x.PositionX == positionWithinTile.X)
				.Include(mpl => mpl.MeasuredPoint)
				.SingleOrDefault();

			// The bounds test includes Min and excludes Max. For example, MinX 10 and MaxX 20
			// cover X values 10 through 19.
			if (measuredPoint == null && matchRepresentedRegion)
			{
				var candidateMeasuredPointsLookup = _db.MeasuredPointsLookup
					.Where(x => x.TileY == tile.TileId.Y && x.TileX == tile.TileId.X &&
					            x.MeasuredPoint.RepresentedRegionBounds.MinY <= positionWithinTile.Y &&
					            x.MeasuredPoint.RepresentedRegionBounds.MaxY > positionWithinTile.Y &&
					            x.MeasuredPoint.RepresentedRegionBounds.MinX <= positionWithinTile.X &&
					            x.MeasuredPoint.RepresentedRegionBounds.MaxX > positionWithinTile.X)
					.Include(mpl => mpl.MeasuredPoint)
					.ToList();
				// With several candidates, the first whose mask contains the position wins, and if
				// none does, measuredPoint stays null. With zero or one candidate, SingleOrDefault
				// gives null or that one.
				if (candidateMeasuredPointsLookup.Count() > 1)
				{
					var mplsContainingPoint =
						candidateMeasuredPointsLookup.Where(xp => xp.MeasuredPoint.InsideMask(positionWithinTile));
					if (mplsContainingPoint.Any())
					{
						measuredPoint = mplsContainingPoint.First();
					}
				}
				else
				{
					measuredPoint = candidateMeasuredPointsLookup.SingleOrDefault();
				}
			}

			if (measuredPoint == null)
			{
				xrayPosition = default;
				return null;
			}

			// Once the particle lookup table has any rows, a measured point counts only if it is
			// linked to a particle, and a missing relation or a null ParticleId is treated as not
			// found. When the table is empty, parentParticleId stays null.
			if (_db.MeasuredPointParticleLookup.Any())
			{
				var relation =
					_db.MeasuredPointParticleLookup.FirstOrDefault(mp => mp.MeasuredPointId == measuredPoint.MeasuredPoint.Id);
				if (relation == null || !relation.ParticleId.HasValue)
				{
					xrayPosition = default;
					return null;
				}
				parentParticleId = relation.ParticleId;
			}

			// The spectrum is built from raw counts plus detector settings from the X-ray store
			// and stored on the entity with SetSpectrum. The raw read happens only while
			// MeasuredSpectrum is null.
			if (measuredPoint.MeasuredPoint.MeasuredSpectrum == null)
			{
				var spectrumData = _xrayIO.GetSpectrumAsLong((uint)measuredPoint.MeasuredPoint.RawSpectrumId, null);
				var spectrum = new MeasuredSpectrum(
					new SystemConfiguration(_xrayIO.SemConfiguration.SemType,
						_xrayIO.SemConfiguration.XrayDetector,
						_xrayIO.SemConfiguration.BeamVoltageKV),
					_xrayIO.ChannelEnergyKeV,
					(int)_xrayIO.ZeroPeakChannelOffset,
					measuredPoint.MeasuredPoint.LiveTime,
					measuredPoint.MeasuredPoint.RealTime,
					_xrayIO.ZeroPeakEnergyOffsetKv(),
					spectrumData, _xrayIO.MnFwHmKv);
				measuredPoint.MeasuredPoint.SetSpectrum(spectrum);
			}

			// xrayPosition is the measured point's own position converted back to global
			// coordinates. After a represented-region match, it can differ from the point that was
			// asked for.
			xrayPosition = tile.GlobalPositionFromPositionWithinTile(measuredPoint.MeasuredPoint.Position);
			return measuredPoint.MeasuredPoint;
		}

		/// <summary>
		/// The transaction stays open for the object's lifetime and is disposed in Dispose. Every
		/// IsDataAvailableAt call reuses these four parameter objects.
		/// </summary>
		private void InitializeIsDataAvailableAtCommand()
		{
			_sqliteTransaction = _sqliteConnection.BeginTransaction(IsolationLevel.ReadCommitted);
			_sqliteIsDataAvailableCommand = new SQLiteCommand(IsDataAvailableSqlCommand, _sqliteConnection, _sqliteTransaction);
			_sqliteIsDataAvailableTileY = new SQLiteParameter();
			_sqliteIsDataAvailableTileX = new SQLiteParameter();
			_sqliteIsDataAvailablePositionY = new SQLiteParameter();
			_sqliteIsDataAvailablePositionX = new SQLiteParameter();
			_sqliteIsDataAvailableCommand.Parameters.Add(_sqliteIsDataAvailableTileY);
			_sqliteIsDataAvailableCommand.Parameters.Add(_sqliteIsDataAvailableTileX);
			_sqliteIsDataAvailableCommand.Parameters.Add(_sqliteIsDataAvailablePositionY);
			_sqliteIsDataAvailableCommand.Parameters.Add(_sqliteIsDataAvailablePositionX);
		}

		/// <summary>
		/// Checks exact positions only, never represented regions, so this can return false where
		/// GetSpectrumRepresentingPoint finds a spectrum. Each call overwrites the shared parameter
		/// values.
		/// </summary>
		public bool IsDataAvailableAt(Point point)
		{
			var tile = _stitchInformation.GetTileContaining(point);
			if (tile == null)
			{
				return false;
			}
			var positionWithinTile = tile.PositionWithinTileFromGlobalPosition(point);

			_sqliteIsDataAvailableTileY.Value = tile.TileId.Y;
			_sqliteIsDataAvailableTileX.Value = tile.TileId.X;
			_sqliteIsDataAvailablePositionY.Value = positionWithinTile.Y;
			_sqliteIsDataAvailablePositionX.Value = positionWithinTile.X;

			// SQLite returns its integer result as a long, hence the cast before comparing with 1.
			return ((long)_sqliteIsDataAvailableCommand.ExecuteScalar() == 1);
		}

		/// <summary>
		/// Uses representative matching, so a point that was not measured itself gets the
		/// classification of the measured point covering it.
		/// </summary>
		public PixelClassification GetClassificationResultAtPoint(Point point)
		{
			var measuredPoint = GetMeasuredPoint(point, true, out _, out _);
			if (measuredPoint == null)
			{
				return null;
			}

			return measuredPoint.PixelClassification;
		}

		/// <summary>
		/// The command and transaction are disposed before the connection they use, and the context
		/// and X-ray store after that.
		/// </summary>
		public void Dispose()
		{
			_sqliteIsDataAvailableCommand?.Dispose();
			_sqliteTransaction?.Dispose();
			_sqliteConnection?.Dispose();
			_db?.Dispose();
			_xrayIO?.Dispose();
		}
	}
}
