using System;
using System.Data;
using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// AddCertificationPropertyIfMissing wrote the 'Certification' descriptor with its Id as text;
    /// the databases store Guids as binary, so the record is written again with a binary Id.
    /// </summary>
    public static class FixTextGuidCertificationRecord
    {
        private static readonly Guid CertificationId = new Guid("6371D28F-57AC-4F01-A49D-AD7E0A35C8BB");

        /// <summary>
        /// Removes a 'Certification' record whose Id is text and adds the binary one.
        /// </summary>
        public static void RemoveAndAdd(IDbConnection c, IDbTransaction t)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = "DELETE FROM PropertyDescriptor WHERE Name = 'Certification' AND typeof(Id) = 'text'";
                command.ExecuteNonQuery();
            }
            AddBinaryCertificationGuidIfNotExists(c, t);
        }

        public static void AddBinaryCertificationGuidIfNotExists(IDbConnection c, IDbTransaction t)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = @"
INSERT INTO PropertyDescriptor (Id, Name, DataType, Unit, IsCustom, IsOptional, ParentType, IsMetadata, DefaultValue, MinRange, MaxRange)
SELECT @id, 'Certification', 1, '', 0, 0, 1, 0, null, null, null
WHERE NOT EXISTS (SELECT 1 FROM PropertyDescriptor WHERE Name = 'Certification' AND typeof(Id) = 'blob');";
                command.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = CertificationId });
                command.ExecuteNonQuery();
            }
        }
    }
}
