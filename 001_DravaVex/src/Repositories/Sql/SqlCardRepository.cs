/*
 * Stores Card records in a SQLite file, one row per CPLC. Each call opens its own connection
 * through Open and disposes it before returning, and the constructor's call also creates the Cards
 * table. Get reads one row by exact CPLC, and both Save overloads write through one transaction.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using DravaVex.Repositories.Models;

namespace DravaVex.Repositories.Sql
{
    /// <summary>
    /// The card store in a SQLite file; its table is made when missing.
    /// </summary>
    public class SqlCardRepository : ICardRepository
    {
        #region Private Fields

        private readonly string _connectionString;

        #endregion

        #region Constructors

        public SqlCardRepository(string database)
        {
            // The builder formats the file path as the Data Source of a connection string.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = database }.ToString();

            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Cplc is the primary key, so there is at most one row per card, and IF NOT EXISTS
                // leaves an existing table and its rows alone.
                command.CommandText = "CREATE TABLE IF NOT EXISTS Cards (Cplc TEXT PRIMARY KEY, Passphrase BLOB, Puk BLOB, ManufacturerKey BLOB, CustomerKey BLOB)";
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region Public Methods

        public Card Get(string cplc)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The match is on the exact text: SQLite compares TEXT byte by byte by default, so
                // a lower-case hex CPLC does not find an upper-case key.
                command.CommandText = "SELECT Cplc, Passphrase, Puk, ManufacturerKey, CustomerKey FROM Cards WHERE Cplc = $cplc";
                command.Parameters.AddWithValue("$cplc", cplc);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // No row gives null rather than an exception.
                    if (!reader.Read())
                        return null;

                    // A NULL column comes back as a null array, matching how Save stores null
                    // fields.
                    return new Card
                    {
                        Cplc = reader.GetString(0),
                        Passphrase = reader.IsDBNull(1) ? null : (byte[])reader[1],
                        Puk = reader.IsDBNull(2) ? null : (byte[])reader[2],
                        ManufacturerKey = reader.IsDBNull(3) ? null : (byte[])reader[3],
                        CustomerKey = reader.IsDBNull(4) ? null : (byte[])reader[4]
                    };
                }
            }
        }

        public void Save(Card card)
        {
            // A single card is written as a batch of one, in its own transaction.
            Save(new[] { card });
        }

        public void Save(IEnumerable<Card> cards)
        {
            // If any insert throws, Commit is never reached and disposing the transaction rolls
            // back every row of the batch; an empty batch commits nothing.
            using (SqliteConnection connection = Open())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                foreach (Card card in cards)
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // INSERT OR REPLACE replaces the whole row, so a null field in the card
                        // clears the stored value for that CPLC.
                        command.CommandText = "INSERT OR REPLACE INTO Cards (Cplc, Passphrase, Puk, ManufacturerKey, CustomerKey) VALUES ($cplc, $passphrase, $puk, $manufacturerKey, $customerKey)";
                        command.Parameters.AddWithValue("$cplc", card.Cplc);
                        // A null array is sent as DBNull.Value so the column holds SQL NULL.
                        command.Parameters.AddWithValue("$passphrase", (object)card.Passphrase ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("$puk", (object)card.Puk ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("$manufacturerKey", (object)card.ManufacturerKey ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("$customerKey", (object)card.CustomerKey ?? System.DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The caller owns the opened connection and must dispose it.
        /// </summary>
        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        #endregion
    }
}
