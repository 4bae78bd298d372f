// Stands in for the Azure Mobile Apps client's SQLite store
// (Microsoft.WindowsAzure.MobileServices.SQLiteStore): a SQLite file in the app's data folder
// holding each row as its JSON text keyed by table and id, and the queue of pending operations.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.WindowsAzure.MobileServices.Sync;

namespace Microsoft.WindowsAzure.MobileServices.SQLiteStore
{
    public class MobileServiceSQLiteStore : MobileServiceLocalStore
    {
        readonly string fileName;
        readonly HashSet<string> tables = new HashSet<string>();
        readonly object gate = new object();
        SqliteConnection connection;

        public MobileServiceSQLiteStore(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Tables can be defined here at any time, before or after Initialize. The real SQLite
        /// store throws InvalidOperationException when DefineTable is called after the store has
        /// been initialized.
        /// </summary>
        public void DefineTable<T>()
        {
            tables.Add(MobileServiceClient.TableName(typeof(T)));
        }

        internal override void Initialize()
        {
            lock (gate)
            {
                if (connection != null)
                    return;
                var path = Path.Combine(Android.Host.Phone.DataDir ?? "", fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                connection = new SqliteConnection("Data Source=" + path);
                connection.Open();
                Execute("CREATE TABLE IF NOT EXISTS rows (tbl TEXT NOT NULL, id TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY (tbl, id))");
                Execute("CREATE TABLE IF NOT EXISTS ops (seq INTEGER PRIMARY KEY AUTOINCREMENT, tbl TEXT NOT NULL, id TEXT NOT NULL, kind TEXT NOT NULL, json TEXT)");
            }
        }

        internal override void CheckTable(string table)
        {
            if (connection == null)
                throw new InvalidOperationException("The sync context is not yet initialized.");
            if (!tables.Contains(table))
                throw new InvalidOperationException("Table '" + table + "' is not defined.");
        }

        internal override List<string> ReadAll(string table)
        {
            var rows = new List<string>();
            Query("SELECT json FROM rows WHERE tbl = $tbl", r => rows.Add(r.GetString(0)), "$tbl", table);
            return rows;
        }

        internal override string Read(string table, string id)
        {
            string json = null;
            Query("SELECT json FROM rows WHERE tbl = $tbl AND id = $id", r => json = r.GetString(0), "$tbl", table, "$id", id);
            return json;
        }

        internal override void Upsert(string table, string id, string json)
        {
            Execute("INSERT OR REPLACE INTO rows (tbl, id, json) VALUES ($tbl, $id, $json)", "$tbl", table, "$id", id, "$json", json);
        }

        internal override void Delete(string table, string id)
        {
            Execute("DELETE FROM rows WHERE tbl = $tbl AND id = $id", "$tbl", table, "$id", id);
        }

        internal override void DeleteAll(string table)
        {
            Execute("DELETE FROM rows WHERE tbl = $tbl", "$tbl", table);
        }

        internal override List<PendingOperation> ReadOperations()
        {
            var ops = new List<PendingOperation>();
            Query("SELECT seq, tbl, id, kind, json FROM ops ORDER BY seq", r => ops.Add(new PendingOperation
            {
                Sequence = r.GetInt64(0),
                Table = r.GetString(1),
                Id = r.GetString(2),
                Kind = r.GetString(3),
                Json = r.IsDBNull(4) ? null : r.GetString(4)
            }));
            return ops;
        }

        internal override void AddOperation(string table, string id, string kind, string json)
        {
            Execute("INSERT INTO ops (tbl, id, kind, json) VALUES ($tbl, $id, $kind, $json)",
                "$tbl", table, "$id", id, "$kind", kind, "$json", json);
        }

        internal override void ChangeOperation(long sequence, string kind, string json)
        {
            Execute("UPDATE ops SET kind = $kind, json = $json WHERE seq = $seq", "$kind", kind, "$json", json, "$seq", sequence);
        }

        internal override void RemoveOperation(long sequence)
        {
            Execute("DELETE FROM ops WHERE seq = $seq", "$seq", sequence);
        }

        internal override void RemoveOperations(string table)
        {
            Execute("DELETE FROM ops WHERE tbl = $tbl", "$tbl", table);
        }

        void Execute(string sql, params object[] parameters)
        {
            lock (gate)
            {
                using (var command = Command(sql, parameters))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        void Query(string sql, Action<SqliteDataReader> row, params object[] parameters)
        {
            lock (gate)
            {
                using (var command = Command(sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        row(reader);
                }
            }
        }

        SqliteCommand Command(string sql, object[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            return command;
        }
    }
}
