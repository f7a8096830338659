using EvidenceTool.Config;
using EvidenceTool.Models;
using EvidenceTool.Services;

namespace EvidenceTool.Tests;

public sealed class TableComparerTests
{
    private static TableSnapshot Table(string[] columns, string[] keys, params string?[][] rows) => new()
    {
        TargetName = "t",
        Source = "SELECT * FROM t",
        Columns = columns.ToList(),
        KeyColumns = keys.ToList(),
        Rows = rows.ToList(),
    };

    private static TargetConfig Target(params string[] compare) => new() { Name = "t", CompareColumns = compare.ToList() };

    [Fact]
    public void RowsMatchByKey_GivingChangedAddedDeletedAndUnchanged()
    {
        var before = Table(["id", "name", "memo"], ["id"], ["1", "a", "x"], ["2", "b", "x"], ["3", "c", "x"]);
        // Statuses follow the after rows in their own order (3 unchanged, 1 changed, 4 added), and
        // before's unmatched row 2 comes last as deleted.
        var after = Table(["id", "name", "memo"], ["id"], ["3", "c", "x"], ["1", "A", "y"], ["4", "d", null]);

        var diff = TableComparer.Compare(before, after, Target("name"));

        Assert.Equal([RowStatus.Unchanged, RowStatus.Changed, RowStatus.Added, RowStatus.Deleted], diff.Rows.Select(r => r.Status));
        // Only the compare column counts: memo changed too but is not compared.
        Assert.Equal([1], diff.Rows[1].ChangedColumns);
        Assert.Equal("2", diff.Rows[3].Before![0]);
        Assert.Empty(diff.Warnings);
        Assert.True(diff.HasDifference);
    }

    [Fact]
    public void FirstCaptureGivesInitialRows()
    {
        var diff = TableComparer.Compare(null, Table(["id"], ["id"], ["1"], ["2"]), Target());

        Assert.False(diff.HasPrevious);
        Assert.All(diff.Rows, r => Assert.Equal(RowStatus.Initial, r.Status));
        // Initial rows do not count as a difference.
        Assert.False(diff.HasDifference);
    }

    [Fact]
    public void DuplicateKeysMatchInOrderOfAppearance()
    {
        var before = Table(["id", "v"], ["id"], ["1", "a"], ["1", "b"]);
        // Key 1 pairs in order of appearance: a with a, then b with c. The third after row has no
        // partner and is added.
        var after = Table(["id", "v"], ["id"], ["1", "a"], ["1", "c"], ["1", "d"]);

        var diff = TableComparer.Compare(before, after, Target());

        Assert.Equal([RowStatus.Unchanged, RowStatus.Changed, RowStatus.Added], diff.Rows.Select(r => r.Status));
        Assert.Equal("b", diff.Rows[1].Before![1]);
    }

    [Fact]
    public void WithoutKeyOrCompareColumns_WholeRowsMatchAndLeftoversPairAsChanged()
    {
        var before = Table(["t", "v"], [], ["1", "a"], ["2", "b"], ["3", "c"]);
        // With no key and no compare columns, [1,a] matches exactly. The leftovers [2,b] and [2,B]
        // pair up as changed in column 1, and [3,c] remains deleted.
        var after = Table(["t", "v"], [], ["1", "a"], ["2", "B"]);

        var diff = TableComparer.Compare(before, after, Target());

        Assert.Equal([RowStatus.Unchanged, RowStatus.Changed, RowStatus.Deleted], diff.Rows.Select(r => r.Status));
        Assert.Equal([1], diff.Rows[1].ChangedColumns);
        Assert.Equal("3", diff.Rows[2].Before![0]);
        Assert.Contains("行の中身全体で突き合わせています", Assert.Single(diff.Warnings));
    }

    [Fact]
    public void WithoutKeyButWithCompareColumns_OtherColumnsFormTheKey()
    {
        var before = Table(["t", "v"], [], ["1", "a"], ["2", "b"]);
        // Comparing on v makes t the key: t=1 changes from a to x, t=3 is added and t=2 is
        // deleted.
        var after = Table(["t", "v"], [], ["1", "x"], ["3", "b"]);

        var diff = TableComparer.Compare(before, after, Target("v"));

        Assert.Equal([RowStatus.Changed, RowStatus.Added, RowStatus.Deleted], diff.Rows.Select(r => r.Status));
        Assert.Contains("比較項目以外の全項目", Assert.Single(diff.Warnings));

        // Compare columns that cover every column leave no key, so whole rows match instead.
        var all = TableComparer.Compare(before, after, Target("t", "v"));
        Assert.Empty(all.CompareColumnIndexes);
        Assert.Contains("行の中身全体", Assert.Single(all.Warnings));
    }

    [Fact]
    public void ColumnsAreMappedByNameAndMissingOnesBecomeNull()
    {
        var before = Table(["id", "name"], ["id"], ["1", "a"]);
        // The after columns differ in case and order and add age. Columns are matched by name
        // ignoring case, so the before row is remapped to after's layout as a, 1, null, and only
        // age at index 2 counts as changed.
        var after = Table(["NAME", "id", "age"], ["id"], ["a", "1", "20"]);

        var diff = TableComparer.Compare(before, after, Target());

        var row = Assert.Single(diff.Rows);
        Assert.Equal(RowStatus.Changed, row.Status);
        Assert.Equal(["a", "1", null], row.Before!);
        Assert.Equal([2], row.ChangedColumns);
        Assert.Contains(diff.Warnings, w => w.StartsWith("比較元と項目構成が異なります"));
    }

    [Fact]
    public void WarnsOfChangedSqlMissingColumnsAndDetectedKeys()
    {
        var before = Table(["id", "v"], ["id"], ["1", "a"]);
        // Differs from the source SQL only by a doubled space.
        before.Source = "SELECT *  FROM t";
        var after = Table(["id", "v"], ["id"], ["1", "a"]);
        after.Source = "SELECT * FROM t WHERE v = 'a'";
        after.KeyAutoDetected = true;

        // "nothing" is not a column, the key was auto-detected, and the SQL differs beyond
        // whitespace, which gives three warnings in this fixed order.
        var diff = TableComparer.Compare(before, after, Target("v", "nothing"));

        Assert.Equal(
        [
            "比較項目 'nothing' が取得結果に存在しません。",
            "キー項目を SQL の結果から自動判別しました: id",
            "比較元と取得条件（SQL）が異なります。比較元：SELECT * FROM t",
        ], diff.Warnings);

        // Whitespace alone is no change of the SQL.
        before.Source = after.Source.Replace(" ", "\n  ");
        // Replacing each space with a newline and two spaces gives the same SQL once whitespace is
        // ignored, so there is no SQL warning.
        Assert.DoesNotContain(TableComparer.Compare(before, after, Target()).Warnings, w => w.Contains("取得条件"));
    }
}
