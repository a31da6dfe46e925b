/*
 * Runs each data source (CSV, Excel, SQLite, PostgreSQL, MariaDB, ODBC and Google Sheets) against
 * the same two-row people table, with ReadsTheTable doing the shared connect, list, columns, count
 * and read checks. Database tests first build their table through a raw provider connection with
 * CreateTable, then open the source on the same connection string. Server addresses come from
 * environment variables through Env. The Google Sheets tests sign in without a browser by seeding
 * a token store beforehand.
 */
using System.Data.Common;
using System.Data.Odbc;
using System.Net;
using DalteTec.DataAccess.Abstractions;
using DalteTec.DataAccess.Sources;
using DalteTec.DataAccess.Writers;
using Google;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Microsoft.Data.Sqlite;
using MySqlConnection = MySqlConnector.MySqlConnection;
using Npgsql;

namespace DalteTec.Tests;

public class DataAccessTests
{
    /// <summary>
    /// The column order and row values that ReadsTheTable expects from every table these tests
    /// create.
    /// </summary>
    private static readonly string[] Columns = { "id", "name", "city" };
    private static readonly string[][] Rows = { new[] { "1", "John Smith", "Leeds" }, new[] { "2", "Jon Smith", "York" } };

    /// <summary>
    /// Fails with the name of the missing variable instead of passing null on to a provider.
    /// </summary>
    public static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run ./test.sh");

    /// <summary>
    /// A fresh name on each call, such as dalte-&lt;32 hex digits&gt;.csv in the temp folder, so no
    /// two tests share a file.
    /// </summary>
    public static string TempPath(string extension) =>
        Path.Combine(Path.GetTempPath(), $"dalte-{Guid.NewGuid():N}{extension}");

    /// <summary>Runs the calls the program makes on a source and checks them against <see cref="Rows"/>.</summary>
    private static async Task ReadsTheTable(IDataSource source, string table)
    {
        await source.ConnectAsync();
        Assert.True(source.IsConnected);
        // Contains rather than Equal, because a database may also hold tables made by the other
        // tests.
        Assert.Contains(table, await source.GetTablesAsync());
        Assert.Equal(Columns, await source.GetColumnsAsync(table));
        Assert.Equal(2, await source.GetRecordCountAsync(table));

        var all = await source.ReadRecordsAsync(table);
        // Rows must come back in insertion order, since index 1 has to be York.
        Assert.Equal(Rows.Select(r => r[1]), all.Select(r => r.GetString("name")));
        Assert.Equal("York", all[1].GetString("city"));

        // Asking for a subset of columns must give records that hold only those columns.
        var some = await source.ReadRecordsAsync(table, new[] { "name" });
        Assert.Equal(new[] { "name" }, some[0].Columns);
        Assert.Equal("Jon Smith", some[1].GetString("name"));
    }

    private static async Task CreateTable(DbConnection connection, string table)
    {
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Dropping the table first makes each run start from the same two rows. The table name is
        // spliced into the SQL, so it must be a plain identifier, and the provider must accept
        // several statements in one command.
        command.CommandText = $"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} (id INT, name VARCHAR(50), city VARCHAR(50));" +
                              $"INSERT INTO {table} VALUES (1, 'John Smith', 'Leeds'), (2, 'Jon Smith', 'York');";
        await command.ExecuteNonQueryAsync();
        await connection.CloseAsync();
    }

    [Fact]
    public async Task Csv_ReadsFileWithItsDelimiter()
    {
        var path = TempPath(".csv");
        // A semicolon-delimited file with a header. The source's table is named after the file, so
        // the file name is passed as the table.
        await File.WriteAllLinesAsync(path, new[] { string.Join(';', Columns) }.Concat(Rows.Select(r => string.Join(';', r))));
        using var source = new CsvDataSource(path, ';');
        await ReadsTheTable(source, Path.GetFileName(path));

        // Rewritten without a header and with commas. With no delimiter argument, the source must
        // split on commas, name the columns Column1 to Column3 and count both lines as data.
        await File.WriteAllLinesAsync(path, Rows.Select(r => string.Join(',', r)));
        using var headerless = new CsvDataSource(path, hasHeaderRow: false);
        await headerless.ConnectAsync();
        Assert.Equal(new[] { "Column1", "Column2", "Column3" }, await headerless.GetColumnsAsync(headerless.Name));
        Assert.Equal(2, await headerless.GetRecordCountAsync(headerless.Name));
        Assert.Equal("John Smith", (await headerless.ReadRecordsAsync(headerless.Name))[0].GetString("Column2"));
    }

    [Fact]
    public async Task Excel_ReadsBackWhatExcelWriterWrote_PastColumnZ()
    {
        var path = TempPath(".xlsx");
        // The 27 extras make 30 columns, so extra23 lands in Z and extra24 to extra27 in AA to AD.
        // The reader must therefore handle two-letter column references.
        var headers = Columns.Concat(Enumerable.Range(1, 27).Select(i => $"extra{i}")).ToList();
        var rows = Rows.Select(r => r.Concat(Enumerable.Range(1, 27).Select(i => $"{r[0]}-{i}")));
        ExcelWriter.WriteTable(path, headers, rows, "People");

        using var source = new ExcelDataSource(path);
        await source.ConnectAsync();
        Assert.Equal(new[] { "People" }, await source.GetTablesAsync());
        Assert.Equal(headers, await source.GetColumnsAsync("People"));
        var records = await source.ReadRecordsAsync("People");
        Assert.Equal(2, records.Count);
        Assert.Equal("Jon Smith", records[1].GetString("name"));
        // The second row's id is 2, so its extra27 cell is "2-27".
        Assert.Equal("2-27", records[1].GetString("extra27"));
        Assert.Equal(2, await source.GetRecordCountAsync("People"));
    }

    [Fact]
    public async Task Sqlite_ReadsTableAndCustomQuery()
    {
        var path = TempPath(".db");
        // Pooling=False makes closing the connection release the database file before the source
        // opens it.
        await CreateTable(new SqliteConnection($"Data Source={path};Pooling=False"), "people");
        using var source = new SqliteDataSource(path);
        await ReadsTheTable(source, "people");

        // TestQueryAsync returns the query's columns and row count: here one column and one row.
        var (columns, count) = await source.TestQueryAsync("SELECT name FROM people WHERE id = 2");
        Assert.Equal(new[] { "name" }, columns);
        Assert.Equal(1, count);
        Assert.Equal("John Smith", (await source.ExecuteCustomQueryAsync("SELECT * FROM people WHERE id = 1")).Single().GetString("name"));
    }

    [Fact]
    public async Task Postgres_ReadsTableAndCustomQuery()
    {
        await CreateTable(new NpgsqlConnection(Env("DALTE_TEST_POSTGRES")), "people_pg");
        using var source = new PostgresDataSource(Env("DALTE_TEST_POSTGRES"));
        await ReadsTheTable(source, "people_pg");

        Assert.Equal(1, (await source.TestQueryAsync("SELECT name FROM people_pg WHERE city = 'York'")).RecordCount);
        Assert.Equal("Leeds", (await source.ExecuteCustomQueryAsync("SELECT city FROM people_pg WHERE id = 1")).Single().GetString("city"));
    }

    [Fact]
    public async Task MariaDb_ReadsTableAndCustomQuery()
    {
        await CreateTable(new MySqlConnection(Env("DALTE_TEST_MYSQL")), "people_my");
        using var source = new MySqlDataSource(Env("DALTE_TEST_MYSQL"));
        await ReadsTheTable(source, "people_my");

        Assert.Equal(1, (await source.TestQueryAsync("SELECT name FROM people_my WHERE city = 'York'")).RecordCount);
        Assert.Equal("Leeds", (await source.ExecuteCustomQueryAsync("SELECT city FROM people_my WHERE id = 1")).Single().GetString("city"));
    }

    [Fact]
    public async Task MariaDb_CountKeepsTheSettingsTimeout()
    {
        // Creates a view whose every read sleeps three seconds, longer than the one-second
        // CommandTimeoutSeconds given to the source.
        await using (var connection = new MySqlConnection(Env("DALTE_TEST_MYSQL")))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "CREATE OR REPLACE VIEW slow_my AS SELECT SLEEP(3) AS pause";
            await command.ExecuteNonQueryAsync();
        }
        using var source = new MySqlDataSource(new DatabaseConnectionSettings(DataSourceType.MySql)
        {
            ConnectionString = Env("DALTE_TEST_MYSQL"), CommandTimeoutSeconds = 1
        });
        await source.ConnectAsync();
        // The count must run under the settings' timeout and throw. If the source waited out the
        // three seconds instead, this assertion would fail.
        await Assert.ThrowsAsync<MySqlConnector.MySqlException>(() => source.GetRecordCountAsync("slow_my"));
    }

    [Fact]
    public async Task Odbc_ReadsTableThroughPostgresDriver()
    {
        // The table is built through OdbcConnection, so it is created by the same driver the
        // source reads with.
        await CreateTable(new OdbcConnection(Env("DALTE_TEST_ODBC")), "people_odbc");
        using var source = new OdbcDataSource(Env("DALTE_TEST_ODBC"));
        await ReadsTheTable(source, "people_odbc");

        Assert.Equal(1, (await source.TestQueryAsync("SELECT name FROM people_odbc WHERE city = 'York'")).RecordCount);
        Assert.Equal("Leeds", (await source.ExecuteCustomQueryAsync("SELECT city FROM people_odbc WHERE id = 1")).Single().GetString("city"));
    }

    [Fact]
    public async Task Sources_RefuseMissingFileAndReadBeforeConnect()
    {
        using var missing = new CsvDataSource(TempPath(".csv"));
        // Construction must succeed; the missing file must only fail at ConnectAsync.
        await Assert.ThrowsAsync<FileNotFoundException>(() => missing.ConnectAsync());

        using var notConnected = new PostgresDataSource(Env("DALTE_TEST_POSTGRES"));
        // Reading before ConnectAsync must throw InvalidOperationException, even though the
        // connection string is valid.
        await Assert.ThrowsAsync<InvalidOperationException>(() => notConnected.ReadRecordsAsync("people_pg"));
    }

    /// <summary>A token store holding a current token for "user", so that sign-in needs no browser.</summary>
    private static async Task<string> SignedInTokenStore()
    {
        var path = TempPath("-tokens");
        // Passing true makes FileDataStore use the path as the full folder path. The token under
        // "user" is issued now and lasts an hour, so sign-in finds a current token.
        await new FileDataStore(path, true).StoreAsync("user", new TokenResponse
        {
            AccessToken = "access", RefreshToken = "refresh", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow
        });
        return path;
    }

    [Fact]
    public async Task GoogleSheets_ReadsSpreadsheetPubliclyAndSignedIn()
    {
        // Both sources are given the full edit URL, including its #gid fragment.
        var url = $"https://docs.google.com/spreadsheets/d/{Env("DALTE_TEST_SHEETS_ID")}/edit#gid=0";
        using var shared = GoogleSheetsDataSource.CreatePublic(url);
        using var signedIn = GoogleSheetsDataSource.CreateWithOAuth(url, "client-id", "client-secret", await SignedInTokenStore());
        // The public and signed-in paths must give the same data: tables People then Places, with
        // the spreadsheet title as Name.
        foreach (var source in new[] { shared, signedIn })
        {
            await ReadsTheTable(source, "People");
            Assert.Equal(new[] { "People", "Places" }, await source.GetTablesAsync());
            Assert.Equal("Contacts", source.Name);
        }
    }

    [Fact]
    public async Task GoogleSheets_UnknownSpreadsheetFails()
    {
        // The public source connects without checking the id, so the 404 only appears at the first
        // read, as an HttpRequestException.
        using var shared = GoogleSheetsDataSource.CreatePublic("unknown-sheet");
        await shared.ConnectAsync();
        var notShared = await Assert.ThrowsAsync<HttpRequestException>(() => shared.GetColumnsAsync("Sheet1"));
        Assert.Equal(HttpStatusCode.NotFound, notShared.StatusCode);

        using var signedIn = GoogleSheetsDataSource.CreateWithOAuth("unknown-sheet", "client-id", "client-secret", await SignedInTokenStore());
        // The signed-in source checks the spreadsheet during ConnectAsync, so the 404 appears
        // there as a GoogleApiException and the source stays disconnected.
        var notFound = await Assert.ThrowsAsync<GoogleApiException>(() => signedIn.ConnectAsync());
        Assert.Equal(HttpStatusCode.NotFound, notFound.HttpStatusCode);
        Assert.False(signedIn.IsConnected);
    }
}
