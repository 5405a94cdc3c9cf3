/*
 * Copies an enumerable into a BlockingCollection, optionally marking it complete afterwards so
 * consumers can finish.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static  class BlockingCollectionExtensions
    {
        public static void AddFromEnumerable<T>(this BlockingCollection<T> targetCollection, IEnumerable<T> sourceData,
            bool completeAddingWhenDone, CancellationToken cancellationToken)
        {
            try
            {
                foreach (var dataItem in sourceData)
                {
                    // Blocks while a bounded collection is full; a cancelled token makes this
                    // throw OperationCanceledException.
                    targetCollection.Add(dataItem,cancellationToken);
                }
            }
            finally //call complete adding regardless if enumerable is interrupted by exception or cancellation token
            {
                // Running in finally means consumers waiting on the collection are released even
                // when enumeration or adding throws.
                if (completeAddingWhenDone)
                {
                    targetCollection.CompleteAdding();   
                }
                
            }
            
        }
    }
}
