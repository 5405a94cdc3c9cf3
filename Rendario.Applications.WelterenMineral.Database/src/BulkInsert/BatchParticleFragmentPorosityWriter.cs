using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database.BulkInsert
{
    /// <summary>
    /// Writes the porosity of particle fragments in the caller's transaction: the mask of porous pixels over the
    /// fragment's global bounds, one byte per pixel, row by row (its shape is the fragment's bounds).
    /// </summary>
    public class BatchParticleFragmentPorosityWriter
    {
        private const string InsertSql = "INSERT INTO ParticleFragmentPorosity (ParticleFragment_Id, Mask) VALUES (@fragmentId, @mask)";

        private readonly IDbTransaction _transaction;

        public BatchParticleFragmentPorosityWriter(IXRayDbContext context, IDbTransaction transaction)
        {
            _transaction = transaction;
        }

        public void WriteToDb(IEnumerable<ParticleFragmentPorosity> porosity)
        {
            using (var command = (SQLiteCommand)_transaction.Connection.CreateCommand())
            {
                command.Transaction = (SQLiteTransaction)_transaction;
                command.CommandText = InsertSql;
                var fragmentId = command.Parameters.Add("@fragmentId", DbType.Guid);
                var mask = command.Parameters.Add("@mask", DbType.Binary);
                foreach (var fragmentPorosity in porosity)
                {
                    var pixels = fragmentPorosity.Mask.RepresentedRegionMask;
                    var bytes = new byte[pixels.GetLength(0) * pixels.GetLength(1)];
                    System.Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
                    fragmentId.Value = fragmentPorosity.Fragment.Id;
                    mask.Value = bytes;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
