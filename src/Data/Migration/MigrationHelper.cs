/*
 * Brings a SQLite database holding an FTS5 full-text table up to the schema version in VERSION.
 * Migrate first moves a legacy file into place. It then either builds a new database from version
 * 0, or reads the highest version recorded in VersionInfo and runs only the later steps.
 * ApplyMigration runs the numbered SQL steps in ascending order and records one VersionInfo row
 * per step, so a later run resumes after the last recorded step.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace MAUI.Blazor.Data.Migration
{
    public class MigrationHelper
    {
        /// <summary>
        /// Highest step number ApplyMigration runs; a number with no entry in migrationSteps is
        /// skipped and gets no VersionInfo row.
        /// </summary>
        public static readonly int VERSION = 2;

        private readonly string _connectionString;

        private readonly string _dbPath;

        /// <summary>
        /// A relative path, so it is resolved against the process working directory.
        /// </summary>
        private readonly string _oldDbPath = "ocr_texts2.db";

        public MigrationHelper(string dbPath)
        {
            _dbPath = dbPath;
            _connectionString = $"Data Source={dbPath}";
        }

        public void Migrate()
        {

            // The move comes before the existence check, so a legacy file is treated as an
            // existing database and upgraded rather than recreated.
            if (File.Exists(_oldDbPath))
            {
                File.Move(_oldDbPath, _dbPath);
            }

            // With no file, opening the connection inside ApplyMigration creates it, and every
            // step from 1 runs.
            if (!File.Exists(_dbPath))
            {
                ApplyMigration();
                return;
            }

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            EnsureVersionTable(connection);

            var currentVersion = GetDatabaseVersion(connection);
            if (currentVersion < VERSION)
            {
                Console.WriteLine($"Upgrading database from version {currentVersion} to {VERSION}");
                ApplyMigration(currentVersion, connection); // Apply upgrade steps starting from current version
            }
            else
            {
                Console.WriteLine("Database is up-to-date.");
            }
        }

        private void EnsureVersionTable(SqliteConnection connection)
        {
            string versionTableCreateSql = @"
                CREATE TABLE IF NOT EXISTS VersionInfo (
                    Version INTEGER PRIMARY KEY,
                    AppliedDate TEXT
                )";
            using var command = connection.CreateCommand();
            command.CommandText = versionTableCreateSql;
            command.ExecuteNonQuery();
        }

        private int GetDatabaseVersion(SqliteConnection connection)
        {
            // IFNULL turns the NULL that MAX returns over an empty table into 0, so a VersionInfo
            // table that was just created counts as version 0 and gets every step.
            string queryVersionSql = "SELECT IFNULL(MAX(Version), 0) FROM VersionInfo";
            using var command = connection.CreateCommand();
            command.CommandText = queryVersionSql;
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Without a connection it opens one and closes it at the end. Example: currentVersion 1
        /// with VERSION 2 runs only step 2.
        /// </summary>
        private void ApplyMigration(int currentVersion = 0, SqliteConnection connection = null)
        {
            bool ownConnection = false;
            if (connection == null)
            {
                connection = new SqliteConnection(_connectionString);
                connection.Open();
                ownConnection = true;
            }

            EnsureVersionTable(connection);

            // Step 2 rebuilds OcrTexts with a leading id column by copying rows through
            // OcrTexts_New, giving each row a 32-character hex id made from 16 random bytes.
            Dictionary<int, string> migrationSteps = new Dictionary<int, string>
            {
                { 1, "CREATE VIRTUAL TABLE IF NOT EXISTS OcrTexts USING fts5(fileName, fullPath, content);" },
                { 2, @"
                        CREATE VIRTUAL TABLE IF NOT EXISTS OcrTexts_New USING fts5(id, fileName, fullPath, content);

                        INSERT INTO OcrTexts_New (id, fileName, fullPath, content)
                        SELECT hex(randomblob(16)), fileName, fullPath, content FROM OcrTexts;

                        DROP TABLE OcrTexts;

                        CREATE VIRTUAL TABLE OcrTexts USING fts5(id, fileName, fullPath, content);

                        INSERT INTO OcrTexts (id, fileName, fullPath, content)
                        SELECT id, fileName, fullPath, content FROM OcrTexts_New;

                        DROP TABLE OcrTexts_New;
                    " },
            };

            for (int version = currentVersion + 1; version <= VERSION; version++)
            {
                if (migrationSteps.ContainsKey(version))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = migrationSteps[version];
                        // The multi-statement text of step 2 runs as one command, its statements
                        // in order.
                        command.ExecuteNonQuery();

                        // Version is the primary key, and starting the loop above currentVersion
                        // keeps each inserted number new.
                        string updateVersionSql = "INSERT INTO VersionInfo (Version, AppliedDate) VALUES (@version, @date)";
                        using var versionCommand = connection.CreateCommand();
                        versionCommand.CommandText = updateVersionSql;
                        versionCommand.Parameters.AddWithValue("@version", version);
                        versionCommand.Parameters.AddWithValue("@date", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                        versionCommand.ExecuteNonQuery();
                    }
                }
            }

            // A connection passed in by Migrate stays open here and is disposed by that method's
            // using declaration.
            if (ownConnection)
            {
                connection.Close();
            }
        }
    }
}
