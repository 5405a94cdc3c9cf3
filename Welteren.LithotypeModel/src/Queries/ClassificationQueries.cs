/*
 * Finds the newest classification with a given friendly name, or null when no classification
 * matches.
 */
using MoreLinq;
using System.Data.Entity;
using System.Linq;

namespace Welteren.LithotypeModel.Queries {
    public static class ClassificationQueries {
        public static Classification GetLatestClassification(this DbSet<Classification> classifications, string name) {
            // ToList loads every row first, so the name filter and the sort run in memory.
            return classifications.ToList().Where(c => c.GetFriendlyName() == name).OrderByDescending(c => c.CreationDate).FirstOrDefault();
        }
    }
}
