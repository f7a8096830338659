/*
 * Runs a fixed sequence of five captures into one new evidence session, using hand-built snapshots
 * in place of database reads, and returns the Excel path from the last capture. Each capture takes
 * a target config, a step description, one snapshot per target and a label.
 */
using EvidenceTool.Config;
using EvidenceTool.Models;
using EvidenceTool.Services;

namespace EvidenceTool;

/// <summary>
/// 裏ツールの動きをDB無しで確かめるデモ。擬似データを「できごと」として記録する。
/// excelPath を渡すと、同じ履歴をExcelにも追記する。
/// </summary>
internal static class Demo
{
    public static string Run(string outputRoot, string? excelPath = null)
    {
        // The log target declares no key or compare columns, and the customer target compares
        // three of the five snapshot columns, leaving memo out.
        var cfg = new EvidenceConfig
        {
            Targets =
            {
                new TargetConfig { Name = "顧客", Type = "table", CompareColumns = { "name", "status", "updated_at" } },
                new TargetConfig { Name = "注文明細", Type = "sql", KeyColumns = { "order_id", "line_no" }, CompareColumns = { "qty", "price" } },
                new TargetConfig { Name = "操作ログ", Type = "sql" },
            },
        };

        var session = EvidenceSession.StartNew(outputRoot, "デモ");
        // Set before the first Capture so every step sees the same Excel setting; null is passed
        // through when no path is given.
        session.SetExcelPath(excelPath);

        // 初期状態
        var s0 = new[]
        {
            Customers(("101", "山田", "0", "2026-10-28 10:00:00"), ("102", "佐藤", "0", "2026-10-28 10:00:00"),
                ("103", "田中", "1", null)),
            Orders(("5001", "1", "A-01", "2", "1000"), ("5001", "2", "B-02", "1", "500")),
            Logs(("10:00:00", "admin", "ログイン")),
        };
        // Snapshots are listed in the same order as cfg.Targets.
        EvidenceService.Capture(cfg, session, "初期状態", s0, label: "受注確定");

        // 処理実行後: 101 更新・102 削除・104 追加、明細1行追加、ログ2行
        var s1 = new[]
        {
            Customers(("101", "山田", "1", "2026-10-28 10:05:00"), ("103", "田中", "1", null),
                ("104", "鈴木", "0", "2026-10-28 10:05:00")),
            Orders(("5001", "1", "A-01", "3", "1000"), ("5001", "2", "B-02", "1", "500"),
                ("5001", "3", "C-03", "1", "800")),
            Logs(("10:00:00", "admin", "ログイン"), ("10:05:00", "admin", "受注確定")),
        };
        EvidenceService.Capture(cfg, session, "受注確定ボタン押下", s1, label: "受注確定");

        // 表示し直し（変化なし）
        EvidenceService.Capture(cfg, session, "画面再表示（変化なし）", s1, label: "受注確定");

        // 同じ状態をもう一度取る（比較先は #01）
        EvidenceService.Capture(cfg, session, "取り直し（#01 と比較）", s1, baseSequence: 1, label: "再取得");

        // 取得対象を変更した回（顧客は 101 だけに絞ったSQLへ差し替え）
        var cfg2 = new EvidenceConfig
        {
            Targets = { cfg.Targets[0], cfg.Targets[1] },
        };
        // Reuses the Customers builder and then replaces only Source, so the query text and row
        // set are what differ from earlier customer snapshots.
        var narrow = Customers(("101", "山田", "1", "2026-10-28 10:05:00"));
        narrow.Source = "SELECT * FROM `customers` WHERE customer_id = 101 ORDER BY `customer_id`";
        // s1[1] is the unchanged order snapshot, and the log snapshot is left out because cfg2
        // lists only two targets.
        var stored = EvidenceService.Capture(
            cfg2, session, "取得対象を変更", new[] { narrow, s1[1] }, label: "再取得");

        // Only the last capture's result is read.
        return stored.ExcelPath;
    }

    /// <summary>
    /// Each tuple becomes a row in Columns order, with memo fixed to "-" and updated_at possibly
    /// null, as for customer 103.
    /// </summary>
    private static TableSnapshot Customers(params (string Id, string Name, string Status, string? UpdatedAt)[] rows)
        => new()
        {
            TargetName = "顧客",
            Source = "SELECT * FROM `customers` WHERE customer_id BETWEEN 100 AND 200 ORDER BY `customer_id`",
            Columns = { "customer_id", "name", "status", "memo", "updated_at" },
            KeyColumns = { "customer_id" },
            KeyIsPrimaryKey = true,
            Rows = rows.Select(r => new[] { r.Id, r.Name, r.Status, "-", r.UpdatedAt }).ToList(),
        };

    /// <summary>
    /// Rows are keyed by the composite order_id and line_no, and KeyIsPrimaryKey is left unset.
    /// </summary>
    private static TableSnapshot Orders(params (string OrderId, string Line, string Item, string Qty, string Price)[] rows)
        => new()
        {
            TargetName = "注文明細",
            Source = "SELECT o.order_id, d.line_no, d.item_code, d.qty, d.price FROM orders o JOIN order_details d ...",
            Columns = { "order_id", "line_no", "item_code", "qty", "price" },
            KeyColumns = { "order_id", "line_no" },
            Rows = rows.Select(r => new[] { r.OrderId, r.Line, r.Item, r.Qty, r.Price }).ToList(),
        };

    /// <summary>
    /// No KeyColumns are set, matching the log target, which declares none.
    /// </summary>
    private static TableSnapshot Logs(params (string Time, string User, string Action)[] rows)
        => new()
        {
            TargetName = "操作ログ",
            Source = "SELECT log_time, user_id, action FROM operation_log ORDER BY log_time",
            Columns = { "log_time", "user_id", "action" },
            Rows = rows.Select(r => new[] { r.Time, r.User, r.Action }).ToList(),
        };
}
