/*
 * Stores OCR text per file in a SQLite table and reads it back. AddOcrToSql inserts a row under a
 * fresh id. GetAllOcrsFromSql returns every row, and Search returns rows whose content contains
 * one or two terms, each with context snippets. RemoveOcrById deletes a row by its id. The only
 * state shared between the methods is the database path fixed at construction.
 */
using MAUI.Blazor.Models;
using MAUI.Blazor.Services;
using Microsoft.Data.Sqlite;

namespace MAUI.Blazor.Data;
/// <summary>
/// Opens a new connection to the file at _dbPath for each call. Expects an OcrTexts table with id,
/// fileName, fullPath and content columns.
/// </summary>
public class SqliteHelper
{
    private readonly string _dbPath;

    public SqliteHelper(string dbPath)
    {
        _dbPath = dbPath;
    }

    public void AddOcrToSql(string fileName, string fullPath, string content)
    {
        using (var connection = new SqliteConnection("Data Source=" + _dbPath))
        {
            connection.Open();

            var insertCommand = connection.CreateCommand();
            insertCommand.CommandText = @"
    INSERT INTO OcrTexts (id,fileName, fullPath, content) VALUES ($id,$fileName, $fullPath, $content);
";

            // Format "N" gives 32 hex digits with no hyphens, so each row's id is a new string
            // unrelated to the file.
            insertCommand.Parameters.AddWithValue("id", Guid.NewGuid().ToString("N"));
            insertCommand.Parameters.AddWithValue("$fileName", fileName);
            insertCommand.Parameters.AddWithValue("$fullPath", fullPath);
            insertCommand.Parameters.AddWithValue("$content", content);

            // Nothing is checked for duplicates, so adding the same file twice stores two rows
            // with different ids.
            insertCommand.ExecuteNonQuery();
        }
    }

    public async Task<List<OcrRecord>> GetAllOcrsFromSql()
    {
        var source = "Data Source=" + _dbPath;
        using var connection = new SqliteConnection(source);

        await connection.OpenAsync();

        SqliteCommand selectCmd = connection.CreateCommand();
        selectCmd.CommandText = @"
    SELECT id, fileName, fullPath, content
    FROM OcrTexts;
";
        // With no rows in the table, the loop adds nothing and an empty list is returned.
        var results = new List<OcrRecord>();

        using (var reader = await selectCmd.ExecuteReaderAsync())
        {
            while (reader.Read())
            {
                var item = new OcrRecord()
                {
                    Id = reader.GetString(0),
                    FileName = reader.GetString(1),
                    FullPath = reader.GetString(2),
                    Content = reader.GetString(3)
                };
                results.Add(item);
            }

            return results;
        }
    }

    /// <summary>
    /// Returns rows whose content contains either term, ignoring case, each paired with snippets
    /// around the terms. Blank input is normalised first, so the query below always has a real
    /// first term.
    /// </summary>
    public async Task<List<OcrSearchRecord>> Search(string input1, string input2)
    {
        // With both terms blank there is nothing to match, so no query runs.
        if (string.IsNullOrWhiteSpace(input1) && string.IsNullOrWhiteSpace(input2))
        {
            return new List<OcrSearchRecord>();
        }
        // A blank first term gives way to the second, so no bare "%%" pattern matches every row.
        if (string.IsNullOrWhiteSpace(input1))
        {
            (input1, input2) = (input2, input1);
        }

        var source = "Data Source=" + _dbPath;
        using var connection = new SqliteConnection(source);

        connection.Open();

        using SqliteCommand command = connection.CreateCommand();

        // input1 holds a term here; a blank input2 is ignored.
        if (!string.IsNullOrWhiteSpace(input2))
        {
            // OR joins the two patterns, so a row matching both terms still comes back once.
            command.CommandText = @"
    SELECT id,fileName, fullPath, content FROM OcrTexts
    WHERE UPPER(Content) LIKE UPPER(@input1)
    OR UPPER(Content) LIKE UPPER(@input2)
    ";
            // The % wrapping turns each term into a substring match, so "inv" matches "Invoice
            // 42". A % or _ typed inside a term also acts as a LIKE wildcard. For example,
            // Search("", "inv") swaps to input1 "inv" and input2 "", which reaches the single-term
            // query below.
            command.Parameters.AddWithValue("@input1", $"%{input1}%");
            command.Parameters.AddWithValue("@input2", $"%{input2}%");
        }
        else
        {
            command.CommandText = @"
    SELECT id,fileName, fullPath, content FROM OcrTexts
    WHERE UPPER(Content) LIKE UPPER(@input1)
    ";
            command.Parameters.AddWithValue("@input1", $"%{input1}%");
        }

        using var reader = await command.ExecuteReaderAsync();

        var records = new List<OcrSearchRecord>();
        while (await reader.ReadAsync())
        {
            // Matches is built from the row's content using both terms, so a blank input2 from a
            // one-term search is passed along as well.
            records.Add(new OcrSearchRecord
            {
                Id = reader.GetString(0),
                FileName = reader.GetString(1),
                FullPath = reader.GetString(2),
                Content = reader.GetString(3),
                Matches = UtilService.ExtractKeywordContext(reader.GetString(3), new List<string> { input1, input2 }, 0, 2)
            });
        }

        return records;
    }

    /// <summary>
    /// Deleting an id that is not in the table removes zero rows and raises no error.
    /// </summary>
    public async Task RemoveOcrById(string id)
    {
        using var connection = new SqliteConnection("Data Source=" + _dbPath);
        connection.Open();

        var sql = @"
            Delete from OcrTexts
            WHERE Id = @id
            ";

        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqliteParameter("@id", id));
        command.ExecuteNonQuery();
    }
}
