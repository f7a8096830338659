/*
 * Reads each configured target from MySQL into a snapshot of column names and rows of strings.
 * FetchAllAsync opens one connection and one read-only, repeatable-read transaction, so every
 * target is read from the same consistent view. It calls FetchAsync per target in list order, so
 * the result index matches the targets index. Table targets get a generated SELECT whose ORDER BY
 * defaults to the key columns, with the primary key looked up through GetPrimaryKeysAsync. Custom
 * SQL runs as written and may take its keys from the result schema. FormatValue turns every cell
 * into an invariant-culture string or null.
 */
using System.Data;
using System.Globalization;
using EvidenceTool.Config;
using EvidenceTool.Models;
using MySqlConnector;

namespace EvidenceTool.Services;

public sealed class DataFetcher
{
    private readonly DbConfig _db;

    public DataFetcher(DbConfig db)
    {
        _db = db;
    }

    public async Task<List<TableSnapshot>> FetchAllAsync(
        IReadOnlyList<TargetConfig> targets, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(BuildConnectionString());
        await conn.OpenAsync(ct);
        // The true argument makes the transaction read-only, and repeatable read makes every
        // SELECT see the same snapshot, so rows in different targets are consistent with each
        // other.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, true, ct);
        var result = new List<TableSnapshot>();
        // Targets are read one at a time because a single MySQL connection can have only one open
        // reader.
        foreach (var target in targets)
            result.Add(await FetchAsync(conn, tx, target, ct));
        await tx.CommitAsync(ct);
        return result;
    }

    private string BuildConnectionString()
    {
        // With TreatTinyAsBoolean off, TINYINT(1) values are read as numbers, not true/false.
        // AllowZeroDateTime returns MySqlDateTime, so zero dates can be read and FormatValue
        // handles them.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = _db.Host,
            Port = (uint)_db.Port,
            UserID = _db.User,
            Password = _db.Password,
            Database = _db.Database,
            CharacterSet = "utf8mb4",
            TreatTinyAsBoolean = false,
            AllowZeroDateTime = true,
        };
        return builder.ConnectionString;
    }

    private static async Task<TableSnapshot> FetchAsync(
        MySqlConnection conn, MySqlTransaction tx, TargetConfig target, CancellationToken ct)
    {
        var snapshot = new TableSnapshot { TargetName = target.Name };

        string sql;
        if (target.Kind == TargetKind.Table)
        {
            var pks = await GetPrimaryKeysAsync(conn, tx, target.Table, ct);
            // Configured key columns override the primary key. For example, no configured keys and
            // PK (id) give keys [id] with KeyIsPrimaryKey true, while configured [code] gives
            // [code] with false.
            snapshot.KeyColumns = target.KeyColumns.Count > 0 ? target.KeyColumns : pks;
            snapshot.KeyIsPrimaryKey = target.KeyColumns.Count == 0 && pks.Count > 0;

            sql = "SELECT * FROM " + QuoteIdentifier(target.Table);
            if (!string.IsNullOrWhiteSpace(target.Where))
                sql += " WHERE " + target.Where;
            // With no OrderBy and keys [id, sub], the query ends in ORDER BY `id`, `sub`. With
            // neither keys nor OrderBy, no ORDER BY is added.
            var orderBy = string.IsNullOrWhiteSpace(target.OrderBy)
                ? string.Join(", ", snapshot.KeyColumns.Select(QuoteIdentifier))
                : target.OrderBy;
            if (!string.IsNullOrWhiteSpace(orderBy))
                sql += " ORDER BY " + orderBy;
        }
        else
        {
            // Only configured keys apply here; empty keys are worked out after the reader opens.
            sql = target.Sql!;
            snapshot.KeyColumns = target.KeyColumns;
        }

        // Source records the exact SQL text that was executed.
        snapshot.Source = sql;

        await using var cmd = new MySqlCommand(sql, conn, tx);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // Column names are in result order, and every row array below uses the same indices.
        for (int i = 0; i < reader.FieldCount; i++)
            snapshot.Columns.Add(reader.GetName(i));

        // カスタムSQLでキー未指定の場合は、結果セットのキー列情報から自動判定する
        if (target.Kind == TargetKind.Sql && target.KeyColumns.Count == 0)
        {
            var schema = await reader.GetColumnSchemaAsync(ct);
            // Keys come from the IsKey flag in the result schema. KeyAutoDetected is set even when
            // no key column is found, and in that case KeyIsPrimaryKey stays false.
            snapshot.KeyColumns = schema.Where(c => c.IsKey == true)
                .Select(c => c.ColumnName).ToList();
            snapshot.KeyIsPrimaryKey = snapshot.KeyColumns.Count > 0;
            snapshot.KeyAutoDetected = true;
        }

        while (await reader.ReadAsync(ct))
        {
            // A fresh array is made for each row, and SQL NULL becomes a null entry through
            // FormatValue.
            var row = new string?[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
                row[i] = FormatValue(reader.GetValue(i));
            snapshot.Rows.Add(row);
        }
        return snapshot;
    }

    private static async Task<List<string>> GetPrimaryKeysAsync(
        MySqlConnection conn, MySqlTransaction tx, string table, CancellationToken ct)
    {
        string? schema = null;
        string tableName;
        // The name is split at the first dot only: "db.orders" gives schema "db" and table
        // "orders". A bare "orders" leaves schema null, so the query falls back to the
        // connection's current database.
        var parts = table.Split('.', 2);
        if (parts.Length == 2)
        {
            schema = parts[0];
            tableName = parts[1];
        }
        else
        {
            tableName = parts[0];
        }

        // ORDINAL_POSITION keeps the columns of a composite key in their declared order, and that
        // order then drives the default ORDER BY.
        const string sql = """
            SELECT COLUMN_NAME
              FROM information_schema.KEY_COLUMN_USAGE
             WHERE TABLE_SCHEMA = COALESCE(@schema, DATABASE())
               AND TABLE_NAME = @table
               AND CONSTRAINT_NAME = 'PRIMARY'
             ORDER BY ORDINAL_POSITION
            """;
        await using var cmd = new MySqlCommand(sql, conn, tx);
        // Backticks are trimmed so that `db`.`orders` matches the plain names stored in
        // information_schema.
        cmd.Parameters.AddWithValue("@schema", (object?)schema?.Trim('`'));
        cmd.Parameters.AddWithValue("@table", tableName.Trim('`'));

        var keys = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            keys.Add(reader.GetString(0));
        return keys;
    }

    private static string QuoteIdentifier(string identifier)
    {
        // Each dot-separated part has its outer backticks trimmed and its inner backticks doubled,
        // then is wrapped again, so db.my`t becomes `db`.`my``t` and already-quoted names are not
        // quoted twice.
        return string.Join(".", identifier.Split('.').Select(p => "`" + p.Trim('`').Replace("`", "``") + "`"));
    }

    private static string? FormatValue(object value)
    {
        if (value is DBNull)
            return null;
        switch (value)
        {
            case DateTime dt:
                // Whole seconds use the short form. A value with half a second becomes "2024-01-01
                // 12:00:00.500000".
                return dt.Ticks % TimeSpan.TicksPerSecond == 0
                    ? dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            case MySqlDateTime mdt:
                // Any value that can't be a DateTime, such as a zero date, is rendered as the
                // fixed all-zero text.
                return mdt.IsValidDateTime
                    ? FormatValue(mdt.GetDateTime())
                    : "0000-00-00 00:00:00";
            case byte[] bytes:
                // Bytes become uppercase hex, so {0x01, 0xAB} becomes "0x01AB".
                return "0x" + Convert.ToHexString(bytes);
            case IFormattable f:
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale is.
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString();
        }
    }
}
