/*
 * Collects measured points and quantified elements in memory and writes nothing until Dispose.
 * Dispose opens one transaction on the context, writes the points and then the quantified elements
 * through the generic bulk writers, and commits. Rollback empties both queues, so a later Dispose
 * finds nothing and returns without touching the database.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database.BulkInsert
{
    /// <summary>
    /// Queues measured points and their quantified elements and writes them in one transaction
    /// when disposed; Rollback drops what is queued.
    /// </summary>
    public class BatchAcquisitionWriter : IBatchAcquisitionWriter
    {
        private readonly IXRayDbContext _context;
        private readonly List<MeasuredPoint> _measuredPoints = new List<MeasuredPoint>();
        private readonly List<QuantifiedElement> _quantifiedElements = new List<QuantifiedElement>();

        public BatchAcquisitionWriter(IXRayDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Both sequences are copied into the queues now, and repeated calls add to what is already
        /// queued.
        /// </summary>
        public void EnqueueData(IEnumerable<MeasuredPoint> measuredPoints, IEnumerable<QuantifiedElement> quantifiedElements)
        {
            _measuredPoints.AddRange(measuredPoints);
            _quantifiedElements.AddRange(quantifiedElements);
        }

        public void Rollback()
        {
            _measuredPoints.Clear();
            _quantifiedElements.Clear();
        }

        public void Dispose()
        {
            // With both queues empty, no connection or transaction is opened.
            if (!_measuredPoints.Any() && !_quantifiedElements.Any())
            {
                return;
            }
            using (var transaction = _context.OpenConnectionAndBeginTransaction())
            {
                new MeasuredPointWriter(_context, transaction).WriteToDb(_measuredPoints);
                new QuantifiedElementWriter(_context, transaction).WriteToDb(_quantifiedElements);
                // If either write throws, Commit is skipped, the using block disposes the
                // transaction uncommitted, and the queues keep their contents because Rollback is
                // not reached.
                transaction.Commit();
            }
            Rollback();
        }

        /// <summary>
        /// These nested classes only bind the generic writer to each entity type.
        /// </summary>
        private class MeasuredPointWriter : BatchEntityWriterBase<MeasuredPoint>
        {
            public MeasuredPointWriter(IXRayDbContext context, System.Data.IDbTransaction transaction) : base(context, transaction) { }
        }

        private class QuantifiedElementWriter : BatchEntityWriterBase<QuantifiedElement>
        {
            public QuantifiedElementWriter(IXRayDbContext context, System.Data.IDbTransaction transaction) : base(context, transaction) { }
        }
    }
}
