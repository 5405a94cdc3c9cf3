using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    /// <summary>
    /// Writes entities to the database, either all at once or as a stream.
    /// </summary>
    public interface IBatchEntityWriter<T>
    {
        /// <summary>
        /// Writes the whole sequence in one call.
        /// </summary>
        void WriteToDb(IEnumerable<T> entities);

        /// <summary>
        /// The caller must dispose the returned writer.
        /// </summary>
        IStreamingDatabaseBulkWriter<T> StreamEntitiesToDatabase();
    }

    /// <summary>
    /// Interface describing bulk loading for a Sql Server database from
    /// in memory files.
    /// </summary>
    public interface IStreamingDatabaseBulkWriter<T> : IDisposable
    {
        /// <summary>
        /// Adds the in memory to file.
        /// </summary>
        /// <param name="entities">The acquisitions.</param>
        void AddRange(IEnumerable<T> entities);
    }

    /// <summary>
    /// Queues measured points and quantified elements to be written as a batch.
    /// </summary>
    public interface IBatchAcquisitionWriter : IDisposable
    {
        void EnqueueData(IEnumerable<Models.MeasuredPoint> measuredPoints, IEnumerable<Models.QuantifiedElement> quantifiedElements);

        /// <summary>
        /// Discards the data that has been queued and not yet written.
        /// </summary>
        void Rollback();
    }
}
