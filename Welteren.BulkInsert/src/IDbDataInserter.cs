using System;
using System.Linq;

namespace Welteren.BulkInsert
{
    /// <summary>
    /// Storage contract for mineral lists, classification runs and their particles, keyed
    /// throughout by Guid identifiers.
    /// </summary>
    public interface IDbDataInserter
    {
        
        /// <summary>
        /// Loads a mineral list from the database
        /// </summary>
        /// <param name="Id">The unique identifier of the mineral list</param>
        /// <returns>The requested mineral list</returns>
        MineralList LoadMineralList(Guid Id);

        /// <summary>
        /// Takes a MineralList as input and inserts it into the database
        /// </summary>
        /// <param name="mineralList">The mineral list to insert</param>
        void InsertMineralList(MineralList mineralList);

        /// <summary>
        /// Takes a classification as input and inserts it into the database
        /// </summary>
        /// <param name="classification">The classification to insert</param>
        void AddSample( Classification classification);

        /// <summary>
        /// Inserts every particle in the request under the classification given by
        /// ClassificationId, so that classification is expected to exist first.
        /// </summary>
        void AddParticles(AddParticlesRequest request);
    }
}
