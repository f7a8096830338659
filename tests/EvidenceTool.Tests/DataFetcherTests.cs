/*
 * Checks how DataFetcher turns table and SQL targets into TableSnapshot objects against the test
 * database: the SELECT it builds, the key columns it picks, the row order and how values are
 * formatted. Three tables are seeded per test. One has a single-column primary key, one has a
 * two-column key declared in a different order from its columns, and one has no key at all. Fetch
 * takes the database settings from an empty targets config and hands the targets straight to
 * FetchAllAsync, whose results come back in target order.
 */
using System.Globalization;
using EvidenceTool.Config;
using EvidenceTool.Models;
using EvidenceTool.Services;

namespace EvidenceTool.Tests;

public sealed class DataFetcherTests : IDisposable
{
    private readonly Database _db = new();

    public DataFetcherTests()
    {
        Database.Execute(
            "DROP TABLE IF EXISTS fetch_items",
            "DROP TABLE IF EXISTS fetch_lines",
            "DROP TABLE IF EXISTS fetch_log",
            "CREATE TABLE fetch_items (id INT PRIMARY KEY, name VARCHAR(20))",
            "INSERT INTO fetch_items VALUES (2, 'b'), (1, 'c'), (3, 'a')",
            "CREATE TABLE fetch_lines (line_no INT, order_id INT, qty INT, PRIMARY KEY (order_id, line_no))",
            "INSERT INTO fetch_lines VALUES (2, 10, 1), (1, 10, 5), (1, 9, 3)",
            "CREATE TABLE fetch_log (message VARCHAR(20))",
            "INSERT INTO fetch_log VALUES ('x'), ('y')");
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The "[]" config supplies only the connection settings; the targets passed here are the ones
    /// fetched.
    /// </summary>
    private async Task<List<TableSnapshot>> Fetch(params TargetConfig[] targets)
        => await new DataFetcher(_db.Config("[]").Db).FetchAllAsync(targets);

    [Fact]
    public async Task TableTargets_UseWhereOrderByAndThePrimaryKey()
    {
        var tables = await Fetch(
            new TargetConfig { Name = "a", Table = "fetch_items", Where = "id > 1", OrderBy = "name DESC" },
            new TargetConfig { Name = "b", Table = Database.Name + ".fetch_lines" },
            new TargetConfig { Name = "c", Table = "fetch_items", KeyColumns = { "name" } },
            new TargetConfig { Name = "d", Table = "fetch_log" });

        // Where and OrderBy are inserted verbatim, while the table name is backquoted. id > 1
        // leaves ids 2 ('b') and 3 ('a'), and name DESC puts 'b' first.
        Assert.Equal("SELECT * FROM `fetch_items` WHERE id > 1 ORDER BY name DESC", tables[0].Source);
        Assert.Equal(["2", "3"], tables[0].Rows.Select(r => r[0]));
        Assert.Equal(["id"], tables[0].KeyColumns);
        Assert.True(tables[0].KeyIsPrimaryKey);

        // Key columns of the primary key come in its own order, and the rows are sorted by them.
        Assert.Equal($"SELECT * FROM `{Database.Name}`.`fetch_lines` ORDER BY `order_id`, `line_no`", tables[1].Source);
        // A schema-qualified name is split and each part is quoted. The key follows the primary
        // key's order (order_id, line_no), not the column order.
        Assert.Equal(["order_id", "line_no"], tables[1].KeyColumns);
        // Column 1 is order_id, so sorting by the key puts the order 9 row, inserted last, ahead
        // of both order 10 rows.
        Assert.Equal(["9", "10", "10"], tables[1].Rows.Select(r => r[1]));

        // Configured key columns win over the primary key.
        Assert.Equal(["name"], tables[2].KeyColumns);
        Assert.False(tables[2].KeyIsPrimaryKey);
        // With a configured key and no OrderBy, rows are sorted by that key: a, b, c.
        Assert.Equal(["a", "b", "c"], tables[2].Rows.Select(r => r[1]));

        // Without a primary key there is no key and no ORDER BY, so the row order is left to the
        // database.
        Assert.Equal("SELECT * FROM `fetch_log`", tables[3].Source);
        Assert.Empty(tables[3].KeyColumns);
        Assert.False(tables[3].KeyIsPrimaryKey);
    }

    [Fact]
    public async Task SqlTargets_TakeTheKeyFromTheResultUnlessConfigured()
    {
        var tables = await Fetch(
            new TargetConfig { Name = "a", Type = "sql", Sql = "SELECT id, name FROM fetch_items ORDER BY id" },
            new TargetConfig { Name = "b", Type = "sql", Sql = "SELECT message FROM fetch_log" },
            new TargetConfig { Name = "c", Type = "sql", Sql = "SELECT id, name FROM fetch_items", KeyColumns = { "name" } });

        // A plain SELECT over a keyed table lets the fetcher find id in the result and flag it as
        // both the primary key and auto-detected.
        Assert.Equal(["id"], tables[0].KeyColumns);
        Assert.True(tables[0].KeyIsPrimaryKey && tables[0].KeyAutoDetected);
        Assert.Equal(["id", "name"], tables[0].Columns);
        // A result with no key column gets an empty key rather than an error.
        Assert.Empty(tables[1].KeyColumns);
        Assert.False(tables[1].KeyIsPrimaryKey);
        Assert.Equal(["name"], tables[2].KeyColumns);
        // A configured key turns detection off, and the SQL is kept as the source unchanged, with
        // no ORDER BY added.
        Assert.False(tables[2].KeyAutoDetected);
        Assert.Equal("SELECT id, name FROM fetch_items", tables[2].Source);
    }

    [Fact]
    public async Task ValuesAreFormattedTheSameWhateverTheCulture()
    {
        // sql_mode is cleared so the zero date can be inserted. The row covers null, whole and
        // fractional datetimes, a zero date, binary, decimal and tinyint(1).
        Database.Execute(
            "DROP TABLE IF EXISTS fetch_values",
            "SET SESSION sql_mode = ''",
            "CREATE TABLE fetch_values (n INT, d DATETIME, f DATETIME(6), z DATETIME, b VARBINARY(4), m DECIMAL(8,2), t TINYINT(1))",
            "INSERT INTO fetch_values VALUES "
                + "(NULL, '2026-01-02 03:04:05', '2026-01-02 03:04:05.25', '0000-00-00 00:00:00', 0x0AFF, 1234.5, 2)");
        var culture = CultureInfo.CurrentCulture;
        // A German culture uses a comma as the decimal separator, so any culture-dependent
        // formatting would break the expected strings.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var row = (await Fetch(new TargetConfig { Name = "v", Table = "fetch_values" }))[0].Rows.Single();

            // Null stays null, DATETIME(6) keeps six fraction digits, the zero date stays literal,
            // binary becomes 0x hex, the decimal keeps its two-digit scale, and tinyint(1) reads
            // as the number 2 rather than a boolean.
            Assert.Equal([null, "2026-01-02 03:04:05", "2026-01-02 03:04:05.250000", "0000-00-00 00:00:00", "0x0AFF", "1234.50", "2"], row);
        }
        finally
        {
            // Restored in finally so the changed culture does not leak into later tests on the
            // same thread.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
