/*
 * Inserts rows one at a time into a SQLite table through a single reusable parameterised command.
 * The caller builds the object, calls AddParameter once per column and then calls Insert with
 * values in the same order. The first Insert after construction or Flush creates the command
 * inside the supplied transaction and binds the shared parameter objects. Later Inserts only
 * reassign the values and execute. The command text is fixed when the command is created, so
 * parameters must all be added before that first Insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class SQLiteBulkInsert
    {
        private readonly Dictionary<string, SQLiteParameter> _parameters = new Dictionary<string, SQLiteParameter>();

        private readonly IDbConnection _dbCon;
        private IDbCommand _cmd;
        private readonly IDbTransaction _externalTransaction;
        private long _counter;

        public string ParamDelimiter { get; } = ":";
        private readonly string _beginInsertText;

        public SQLiteBulkInsert(IDbConnection dbConnection, string tableName, IDbTransaction externalTransaction, bool strictInsertOnly)
        {
            // Unless strictInsertOnly is set, only tables whose names start with
            // "PixelClassification" are accepted, such as PixelClassificationSpatialLookup. Any
            // other table throws before any state is set.
            if (!strictInsertOnly && !tableName.StartsWith("PixelClassification"))
                throw new NotSupportedException("This class is now only intended to work with the PixelClassification and PixelClassificationSpatialLookup table. Please migrate any other code to use the class 'BatchEntityWriterBase'");

            _dbCon = dbConnection;
            _externalTransaction = externalTransaction;
            TableName = tableName;

            var sb = new StringBuilder(4096);

            // Strict mode uses plain INSERT, so a row that conflicts with a unique key fails;
            // otherwise INSERT OR REPLACE replaces the existing row.
            var command = strictInsertOnly ? "INSERT" : "INSERT OR REPLACE";

            sb.Append(command);
            sb.Append(" INTO [");
            sb.Append(tableName);
            sb.Append("] (");

            // The text stays open-ended, for example INSERT OR REPLACE INTO [PixelClassifications]
            // (, and CommandText completes it.
            _beginInsertText = sb.ToString();
        }

        /// <summary>
        /// Commandtext property
        /// Returns the current insert command text
        /// </summary>
        public string CommandText
        {
            get
            {
                // Throws when no parameters exist, which is why AddParameter must come before the
                // first Insert.
                if (_parameters.Count < 1)
                {
                    throw new SQLiteException("You must add at least one parameter.");
                }

                var sb = new StringBuilder(4096);
                sb.Append(_beginInsertText);

                foreach (var p in _parameters.Keys)
                {
                    sb.Append('[');
                    sb.Append(p);
                    sb.Append(']');
                    sb.Append(", ");
                }

                // Removes the trailing ", " after the last item. With parameters Id and X the
                // result ends ([Id], [X]) VALUES (:Id, :X).
                sb.Remove(sb.Length - 2, 2);
                sb.Append(") VALUES (");

                foreach (var p in _parameters.Keys)
                {
                    sb.Append(ParamDelimiter);
                    sb.Append(p);
                    sb.Append(", ");
                }

                sb.Remove(sb.Length - 2, 2);
                sb.Append(")");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Name of Target Table
        /// </summary>
        public string TableName { get; }

        /// <summary>
        /// Adds a parameter to the bulk insert command
        /// </summary>
        public void AddParameter(string name, DbType dbType)
        {
            var param = new SQLiteParameter(ParamDelimiter + name, dbType);
            // Dictionary.Add throws on a repeated name. Insert assigns values in the dictionary's
            // enumeration order, which is the same order CommandText lists the columns.
            _parameters.Add(name, param);
        }

        /// <summary>
        /// Executes and commits nothing. It only drops the command so that the next Insert builds a
        /// new one, which picks up any parameters added since.
        /// </summary>
        public void Flush()
        {
            _cmd = null;
            _counter = 0;
        }

        /// <summary>
        /// Initial parts for start new insert command in bulk insert statement
        /// </summary>
        private void StartNewConnection()
        {
            _cmd = _dbCon.CreateCommand();
            _cmd.Transaction = _externalTransaction;

            foreach (var p in _parameters.Values)
            {
                _cmd.Parameters.Add(p);
            }
            _cmd.CommandText = CommandText;
        }

        /// <summary>
        /// Adds an insert to the bulk insert statement
        /// </summary>
        /// <param name="paramValues">values in correct order of parameters added</param>
        public void Insert(object[] paramValues)
        {
            if (paramValues.Length != _parameters.Count)
            {
                throw new Exception(
                    $"The values array count ({paramValues.Length}) must be equal to the count of the number of parameters ({_parameters.Count}).");
            }

            // The counter only detects the first row after construction or Flush, so the command
            // is created once and then reused.
            if (++_counter == 1)
            {
                StartNewConnection();
            }

            var index = 0;
            foreach (var p in _parameters.Values)
            {
                // These are the same parameter objects bound to the command, so setting Value
                // changes what the next execution sends.
                p.Value = paramValues[index];
                index++;
            }

            // Each row executes immediately; whether rows are committed together depends on the
            // external transaction.
            _cmd.ExecuteNonQuery(); // insert line into SQLite-Table
        }
    }
}
