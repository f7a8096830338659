namespace EvidenceTool;

public sealed partial class MainForm
{
    private string _configPath;
    private EvidenceTool.Config.EvidenceConfig? _config;
    private EvidenceTool.Services.EvidenceSession? _session;

    /// <summary>フォルダ参照で選んだ出力先（null は設定ファイルの outputDir）。</summary>
    private string? _selectedOutputDir;

    /// <summary>参照で選んだ出力先 Excel（null はテスト既定）。</summary>
    private string? _selectedExcelPath;

    private readonly TextBox _configPathBox;
    private readonly Label _sessionLabel;
    private readonly TextBox _testNameBox;
    private readonly TextBox _outputDirBox;
    private readonly Label _outputDirModeLabel;
    private readonly TextBox _excelPathBox;
    private readonly Label _excelModeLabel;
    private readonly TextBox _memoBox;
    private readonly TextBox _labelBox;
    private readonly Label _labelPreview;
    private readonly CheckBox _asBaseBox;
    private readonly CheckBox _retakeBox;
    private readonly ComboBox _baseBox;
    private readonly Button _captureButton;
    private bool _capturing;

    private readonly ComboBox _browserBox;
    private readonly ComboBox _windowBox;
    private readonly ComboBox _modeBox;
    private readonly ComboBox _retakeScreenBox;
    private readonly TextBox _screenRowBox;
    private readonly Label _screenRowHint;
    private readonly Button _screenButton;
    private readonly Button _continueButton;
    private readonly TextBox _logBox;

    private string? OutputRoot => _selectedOutputDir ?? _config?.OutputRoot;

    public MainForm(string configPath)
    {
        _configPath = configPath;
        _selectedOutputDir = Program.LoadLastOutputDir();
        _configPathBox = new TextBox { Width = 400, ReadOnly = true, TabStop = false };
        _sessionLabel = new Label { AutoSize = true };
        _testNameBox = new TextBox { Width = 260 };
        _outputDirBox = new TextBox { Width = 400, ReadOnly = true, TabStop = false };
        _outputDirModeLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        _excelPathBox = new TextBox { Width = 400, ReadOnly = true, TabStop = false };
        _excelModeLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        _memoBox = new TextBox
        {
            Dock = DockStyle.Fill,
        };
        _labelBox = new TextBox { Width = 200 };
        _labelPreview = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DimGray };
        _asBaseBox = new CheckBox
        {
            Text = "前として取得（新しい基準）",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
        };
        _retakeBox = new CheckBox { Text = "取り直す", AutoSize = true, Anchor = AnchorStyles.Left };
        _baseBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400, Enabled = false };
        _captureButton = new Button
        {
            Text = "取得してExcel出力 (F5)",
            Dock = DockStyle.Fill,
            Height = 72,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
        };

        _browserBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        _windowBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 520 };
        _modeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
        _retakeScreenBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _screenRowBox = new TextBox { Width = 56 };
        _screenRowHint = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DimGray };

        _screenButton = new Button
        {
            Text = "画面を保存",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(230, 81, 0),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Padding = new Padding(12, 4, 12, 4),
        };

        _continueButton = new Button
        {
            Text = "続きを保存（分割）",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(191, 54, 12),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Padding = new Padding(8, 4, 8, 4),
        };

        _logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
        };

        Text = "エビデンス取得ツール";
        Width = 880;
        Height = 700;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Meiryo UI", 9.5f);
        KeyPreview = true;
        _captureButton.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
        _captureButton.FlatAppearance.BorderSize = 0;

        _captureButton.Click += async (_, _) => await CaptureAsync();
        _baseBox.SelectedIndexChanged += (_, _) => UpdateCaptureButton();
        _retakeBox.CheckedChanged += (_, _) => OnRetakeChanged();
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.F5 && _captureButton.Enabled)
                await CaptureAsync();
        };

        BuildLayout();
        LoadConfig();
        RefreshWindowList();
    }

    private void BuildLayout()
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(10),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // 設定ファイル
        var selectButton = new Button { Text = "参照...", AutoSize = true };
        selectButton.Click += (_, _) => SelectConfig();
        var editButton = new Button { Text = "編集", AutoSize = true };
        editButton.Click += (_, _) => EditConfig();
        var reloadButton = new Button { Text = "設定再読込", AutoSize = true };
        reloadButton.Click += (_, _) => LoadConfig();
        table.Controls.Add(new Label { Text = "設定ファイル", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        table.Controls.Add(Flow(_configPathBox, selectButton, editButton, reloadButton), 1, 0);

        // テスト名と初期化
        var newButton = new Button { Text = "新規テスト開始", AutoSize = true };
        newButton.Click += (_, _) => StartNewSession();
        var resumeButton = new Button { Text = "テストを再開...", AutoSize = true };
        resumeButton.Click += (_, _) => ResumeTest();
        var resetButton = new Button { Text = "初期化", AutoSize = true };
        resetButton.Click += (_, _) => Reset();
        table.Controls.Add(new Label { Text = "テスト名", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        table.Controls.Add(Flow(_testNameBox, newButton, resumeButton, resetButton,
                new Label { Text = "※ 再起動せずに最初の状態に戻す（出力済みのファイルは残ります）", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DimGray }),
            1, 1);

        // 出力先フォルダ（テストごとの保存フォルダの置き場）
        var dirButton = new Button { Text = "参照...", AutoSize = true };
        dirButton.Click += (_, _) => SelectOutputDir();
        var defaultDirButton = new Button { Text = "既定に戻す", AutoSize = true };
        defaultDirButton.Click += (_, _) => ChangeOutputDir(null);
        table.Controls.Add(new Label { Text = "出力先フォルダ", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        table.Controls.Add(Flow(_outputDirBox, dirButton, defaultDirButton, _outputDirModeLabel), 1, 2);

        // 出力先 Excel（テストの途中で別ファイルにしたくなったとき用）
        var excelButton = new Button { Text = "参照...", AutoSize = true };
        excelButton.Click += (_, _) => SelectExcelPath();
        var defaultExcelButton = new Button { Text = "既定に戻す", AutoSize = true };
        defaultExcelButton.Click += (_, _) => ChangeExcelPath(null);
        table.Controls.Add(new Label { Text = "出力先Excel", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        table.Controls.Add(Flow(_excelPathBox, excelButton, defaultExcelButton, _excelModeLabel), 1, 3);

        table.Controls.Add(new Label { Text = "実行中のテスト", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
        table.Controls.Add(_sessionLabel, 1, 4);

        // 操作メモ（区分名の上）。何をやったかはこの欄に打ち込んで取得する
        table.Controls.Add(new Label { Text = "操作メモ", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 5);
        var clearMemoButton = new Button { Text = "クリア", AutoSize = true, Anchor = AnchorStyles.Left };
        clearMemoButton.Click += (_, _) => _memoBox.Clear();
        var memoRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
        };
        memoRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 200f / 3));
        memoRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        memoRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        memoRow.Controls.Add(_memoBox, 0, 0);
        memoRow.Controls.Add(clearMemoButton, 1, 0);
        table.Controls.Add(memoRow, 1, 5);

        // 区分名：取得ボタンの前／後の表示に反映される
        _labelBox.TextChanged += (_, _) => UpdateLabelPreview();
        UpdateLabelPreview();
        table.Controls.Add(new Label { Text = "区分名", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 6);
        // 前として取得に切り替えたときも、ボタン表示に反映する
        _asBaseBox.CheckedChanged += (_, _) => UpdateCaptureButton();
        table.Controls.Add(Flow(_labelBox, _asBaseBox, _labelPreview), 1, 6);

        // 取り直し：前回（直前の取得）と比べる先を、直前以外に変えられる。
        table.Controls.Add(new Label { Text = "取り直し", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 7);
        table.Controls.Add(Flow(_retakeBox, _baseBox,
            new Label { Text = "※ チェックして取り直す回を選び、取得（その回以降の取得・紐づく画面は除かれます）", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DimGray }),
            1, 7);

        // 取得
        table.Controls.Add(_captureButton, 0, 8);
        table.SetColumnSpan(_captureButton, 2);

        // ---- 画面エビデンス取得（このテストフォルダ内に保存し、Excel の「画面時系列」シートに出力）----
        _browserBox.Items.AddRange([AllBrowsersText, "Edge", "Chrome"]);
        _browserBox.SelectedIndex = 0;
        _browserBox.SelectedIndexChanged += (_, _) => RefreshWindowList();

        // 開くたびに一覧を作り直す
        _windowBox.DropDown += (_, _) => RefreshWindowList();

        _modeBox.Items.AddRange([FullPageModeText, WindowModeText]);
        _modeBox.SelectedIndex = 0;

        var refreshButton = new Button { Text = "一覧更新", AutoSize = true };
        refreshButton.Click += (_, _) => RefreshWindowList();

        _screenButton.FlatAppearance.BorderSize = 0;
        _screenButton.Click += async (_, _) => await CaptureScreenAsync(false);

        _continueButton.FlatAppearance.BorderSize = 0;
        _continueButton.Click += async (_, _) => await CaptureScreenAsync(true);

        table.Controls.Add(new Label { Text = "撮影する画面", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 9);
        table.Controls.Add(Flow(_browserBox, _windowBox, refreshButton), 1, 9);

        table.Controls.Add(new Label { Text = "画面エビデンス", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 10);
        // 取り直し／差し替えはボタンの表示に反映する
        _retakeScreenBox.SelectedIndexChanged += (_, _) => UpdateScreenButton();
        // 取り直す画面を選ぶと、その画像だけ撮り直す。続きを保存＝縦長の2枚目以降
        table.Controls.Add(Flow(_modeBox, _retakeScreenBox,
            new Label { Text = "開始行", AutoSize = true, Anchor = AnchorStyles.Left }, _screenRowBox),
            1, 10);
        table.Controls.Add(Flow(_screenButton, _continueButton, _screenRowHint), 1, 11);

        var openExcelButton = new Button { Text = "Excelを開く", AutoSize = true };
        openExcelButton.Click += (_, _) => OpenPath(_session?.ExcelPath);
        var openFolderButton = new Button { Text = "フォルダを開く", AutoSize = true };
        openFolderButton.Click += (_, _) => OpenPath(Path.GetDirectoryName(_session?.ExcelPath));
        var openFlow = Flow(openExcelButton, openFolderButton);
        table.Controls.Add(openFlow, 0, 12);
        table.SetColumnSpan(openFlow, 2);

        table.Controls.Add(_logBox, 0, 13);
        table.SetColumnSpan(_logBox, 2);
        for (var i = 0; i < 13; i++)
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        Controls.Add(table);
    }

    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        flow.Controls.AddRange(controls);
        return flow;
    }

    // ---- 設定・セッション ----

    private void LoadConfig()
    {
        try
        {
            _config = EvidenceTool.Config.EvidenceConfig.Load(_configPath);
            _configPathBox.Text = _config.ConfigPath;
            if (_session == null)
                ResumeSession();
            
            Log($"設定を読み込みました（取得対象 {_config.Targets.Count}件: {string.Join(", ", _config.Targets.Select(t => t.Name))}）");
        }
        catch (Exception ex)
        {
            _config = null;
            _configPathBox.Text = _configPath;
            Log("設定ファイルの読み込みに失敗しました: " + ex.Message);
        }

        UpdateState();
    }

    /// <summary>出力先フォルダで実行中だったテストを読み込んで続ける。</summary>
    private void ResumeSession()
    {
        _session = EvidenceTool.Services.EvidenceSession.LoadCurrent(OutputRoot);
        if (_session != null)
        {
            _selectedExcelPath = _session.IsDefaultExcelPath ? null : _session.ExcelPath;
            _testNameBox.Text = _session.TestName;
            _memoBox.Text = _session.LastMemo;
            LoadScreenLayout();
        }
        _labelBox.Text = _session?.ListSnapshots().LastOrDefault()?.Label ?? "";
    }

    /// <summary>画面の開始行の記録を、Excel の画面時系列シートに合わせる。</summary>
    private void LoadScreenLayout()
    {
        var session = _session;
        var stored = session!.ListScreens();
        if (stored.Count == 0 || !File.Exists(session.ExcelPath))
            return;
        IReadOnlyList<EvidenceTool.Models.ScreenInfo> fromExcel;
        try
        {
            fromExcel = EvidenceTool.Services.ExcelWriter.RefreshScreenLayout(
                session.ExcelPath, stored, session.ScreenPath);
        }
        catch (Exception ex)
        {
            Log("画面時系列の行を Excel から読み込めませんでした: " + ex.Message);
            return;
        }
        if (!fromExcel.SequenceEqual(stored))
            session.SaveScreenLayout(fromExcel);
        foreach (var (oldRow, newRow) in stored.Zip(fromExcel).Where(p => p.First.Row != p.Second.Row))
            Log($"    画面一覧の「画面時系列の行」に合わせ、{(newRow.Part == 1 ? $"画面{newRow.Number:00}" : newRow.PartLabel)} の開始行を {oldRow.Row} → {newRow.Row} 行目にしました。");
    }

    private void SelectConfig()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "設定ファイルを選択",
            Filter = "設定ファイル (*.json)|*.json|すべてのファイル (*.*)|*.*",
            InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(_configPath)),
            FileName = Path.GetFileName(_configPath),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        _configPath = dialog.FileName;
        Program.SaveLastConfigPath(_configPath);
        Log("設定ファイルを切り替えました: " + _configPath);
        LoadConfig();
    }

    private void EditConfig()
    {
        if (!File.Exists(_configPath))
        {
            Log("設定ファイルが見つかりません: " + _configPath);
            return;
        }
        try
        {
            // 関連付けられたアプリで開き、無ければメモ帳で開く
            ShellOpen(_configPath);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            System.Diagnostics.Process.Start("notepad.exe", $"\"{_configPath}\"");
        }
        Log("設定ファイルを開きました。保存後に「設定再読込」を押してください。");
    }

    private void StartNewSession()
    {
        if (_config == null) return;
        _session = EvidenceTool.Services.EvidenceSession.StartNew(OutputRoot, _testNameBox.Text);
        _session.SetExcelPath(_selectedExcelPath);
        Log("新規テストを開始しました: " + _session.Name + "（次回の取得が比較の基準になります）");
        UpdateState();
    }

    /// <summary>
    /// 出力先フォルダにある取得（テスト）一覧から選んで、続きから取得できるようにする。
    /// </summary>
    private void ResumeTest()
    {
        if (_capturing || !_screenButton.Enabled || OutputRoot == null) return;
        var tests = EvidenceTool.Services.EvidenceSession.ListTests(OutputRoot);
        if (tests.Count == 0)
        {
            MessageBox.Show(this, "再開できるテストがありません。\n（出力先フォルダ：" + OutputRoot + "）",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new Form
        {
            Text = "テストを再開",
            Font = Font,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };
        var list = new ListBox
        {
            Width = 640, Height = Math.Min(tests.Count, 15) * Font.Height + 8,
            IntegralHeight = false,
        };
        foreach (var test in tests)
        {
            var screenCount = test.ListScreens().Select(s => s.Number).Distinct().Count();
            list.Items.Add($"{test.Name}　取得 {test.LastSequence}回・画面 {screenCount}枚"
                + (test.Name == _session?.Name ? "　（実行中）" : ""));
        }
        list.SelectedIndex = 0;
        // ダブルクリックでも再開する
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        var resume = new Button { Text = "再開", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        dialog.AcceptButton = resume;
        dialog.CancelButton = cancel;

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
        layout.Controls.Add(new Label { Text = "続きから再開するテストを選んでください（新しい順）", AutoSize = true });
        layout.Controls.Add(list);
        var buttons = Flow(resume, cancel);
        buttons.Anchor = AnchorStyles.Right;
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);

        if (dialog.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0)
            return;
        var selected = tests[list.SelectedIndex];
        EvidenceTool.Services.EvidenceSession.SetCurrent(OutputRoot, selected.Name);
        ResumeSession();
        _retakeBox.Checked = false;
        _asBaseBox.Checked = false;
        Log($"テストを再開しました: {_session!.Name}"
            + $"（取得済み {_session.LastSequence}回。次回の取得は直前の取得と比較します）");
        UpdateState();
    }

    /// <summary>アプリを開き直さずに初回の状態へ戻す（出力済みのファイルは削除しない）。</summary>
    private void Reset()
    {
        if (_capturing || !_screenButton.Enabled) return;
        if (MessageBox.Show(this,
                "実行中のテストを終了して、起動直後の状態に戻しますか？\n"
                + "（出力済みの Excel・画像は削除しません。設定ファイルと出力先フォルダはそのまま使います）",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _logBox.Clear();
        Log("初期化しました。次回の取得時に新しいテストを開始します。");
        // 設定ファイルを読み直す
        LoadConfig();
        if (OutputRoot != null)
            EvidenceTool.Services.EvidenceSession.ClearCurrent(OutputRoot);
        _session = null;
        _selectedExcelPath = null;
        _testNameBox.Clear();
        _memoBox.Clear();
        _labelBox.Clear();
        _browserBox.SelectedIndex = 0;
        _modeBox.SelectedIndex = 0;
        RefreshWindowList();
        UpdateState();
    }

    // ---- 出力先 ----

    private void SelectOutputDir()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "出力先フォルダを選択（この中にテストごとのフォルダを作成します）",
            SelectedPath = OutputRoot ?? AppContext.BaseDirectory,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            ChangeOutputDir(dialog.SelectedPath);
    }

    /// <summary>null を渡すと設定ファイルの outputDir に戻します。</summary>
    private void ChangeOutputDir(string? path)
    {
        _selectedOutputDir = path == null ? null : Path.GetFullPath(path);
        Program.SaveLastOutputDir(_selectedOutputDir);
        Log(path == null
            ? "出力先フォルダを既定（設定ファイルの outputDir）に戻しました。"
            : "出力先フォルダを変更しました: " + _selectedOutputDir);
        if (_config != null)
        {
            // 実行中のテストがその出力先にあるか。フォルダが違えば空の状態から始める
            ResumeSession();
            Log(_session != null
                ? "    このフォルダで実行中だったテストを再開します: " + _session.Name
                : "    次回の取得時に、このフォルダに新しいテストを開始します。");
        }
        UpdateState();
    }

    private void SelectExcelPath()
    {
        var current = _session?.ExcelPath ?? _selectedExcelPath;
        using var dialog = new SaveFileDialog
        {
            Title = "出力先の Excel ファイルを選択（既存ファイルを選ぶと追記します）",
            Filter = "Excel ブック (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            OverwritePrompt = false,
            InitialDirectory = current != null ? Path.GetDirectoryName(current) : OutputRoot,
            FileName = current != null ? Path.GetFileName(current) : "",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            ChangeExcelPath(dialog.FileName);
    }

    /// <summary>null を渡すとテストフォルダ内の規定ファイルに戻します。</summary>
    private void ChangeExcelPath(string? path)
    {
        _selectedExcelPath = path;
        _session?.SetExcelPath(path);
        Log(path == null
            ? "出力先を既定（テストフォルダ内）に戻しました。"
            : "出力先を変更しました: " + path + (File.Exists(path) ? "（既存ファイルに追記します）" : "（新規作成します）"));
        UpdateState();
    }

    // ---- エビデンス取得 ----

    private async Task CaptureAsync()
    {
        if (_config == null) return;
        if (_session == null)
            StartNewSession();

        var config = _config;
        var session = _session!;
        var memo = _memoBox.Text.Trim();
        var baseSequence = RetakeBaseSequence();
        var label = _labelBox.Text.Trim();
        var asBase = _asBaseBox.Checked;
        if (baseSequence is int baseNumber)
        {
            // その回より後の取得と、そこに紐づく画面画像は Excel から除き、「取り直し前」フォルダへ移す
            if (baseNumber < session.LastSequence)
            {
                var screensRemoved = session.ListScreens()
                    .Count(s => s.Sequence > baseNumber);
                var notice =
                    $"{SequenceRange(baseNumber + 1, session.LastSequence)} の取得データ"
                    + (screensRemoved > 0 ? $"と、紐づく画面 {screensRemoved} 枚" : "")
                    + $"を除いて、#{baseNumber:00} の次から取り直します"
                    + $"（今回の取得が #{baseNumber + 1:00} になります）。\n"
                    + "除いたデータ・画像は Excel（取得ごとのシート・時系列シート・画面時系列シート）から消え、"
                    + "テストフォルダの「取り直し前」フォルダに移して残します。\n\nよろしいですか？";
                if (MessageBox.Show(this, notice, Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
        }

        _capturing = true;
        _captureButton.Enabled = false;
        UpdateCaptureButton();
        try
        {
            Log("取得中...");
            var result = await Task.Run(() => EvidenceTool.Services.EvidenceService.CaptureAsync(
                config, session, memo, baseSequence, label, asBase));
            var kind = result.Snapshot.IsBase
                ? label + "前として取得：比較なし"
                : result.Previous is null
                    ? "比較元なし"
                    : $"比較元 #{result.Previous.Sequence:00}";
            Log($"#{result.Snapshot.Sequence:00} を出力しました（{kind}） {(memo.Length > 0 ? "[" + memo + "]" : "")}");
            foreach (var diff in result.Diffs)
            {
                string summary;
                if (diff.HasPrevious)
                    summary = diff.HasDifference
                        ? $"変更{diff.Count(EvidenceTool.Services.RowStatus.Changed)} "
                          + $"追加{diff.Count(EvidenceTool.Services.RowStatus.Added)} "
                          + $"削除{diff.Count(EvidenceTool.Services.RowStatus.Deleted)}"
                        : $"変化なし {diff.Rows.Count}件";
                else
                    summary = $"{(result.Snapshot.IsBase ? "前として取得" : "初回")} {diff.Rows.Count}件";
                Log($"    {diff.Current.TargetName}: {summary}");
                foreach (var warning in diff.Warnings)
                    Log($"      ※ {warning}");
            }
            if (result.RemovedTargets.Count > 0)
                Log("    ※ 比較元にあり、今回の設定ファイルに無い取得対象（出力なし）: "
                    + string.Join(", ", result.RemovedTargets));
            if (result.DiscardedSequences.Count > 0)
            {
                var screens = result.DiscardedScreens > 0 ? $"と画面 {result.DiscardedScreens} 枚" : "";
                Log($"    取り直し：{SequenceRange(result.DiscardedSequences[0], result.DiscardedSequences[^1])} の取得データ{screens}を「取り直し前」フォルダに移しました。");
            }
            // 取り直し・前として取得は1回ごとに解除する
            _retakeBox.Checked = false;
            _asBaseBox.Checked = false;
        }
        catch (IOException ex)
        {
            // Excel で開かれている場合
            Log("Excel の保存に失敗しました: " + ex.Message);
            MessageBox.Show(this,
                "Excel ファイルを保存できませんでした。\n"
                + "Excel で開いている場合は閉じてから、もう一度押してください。\n"
                + "（今回の取得結果は保存していないため、前回との比較はやり直せます）",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Log("エラー: " + ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _capturing = false;
            _captureButton.Enabled = true;
            UpdateState();
        }
    }

    // ---- 画面表示 ----

    private void UpdateState()
    {
        _captureButton.Enabled = _config != null;
        _sessionLabel.Text = _session == null
            ? "（未開始：最初の取得時に自動で開始します）"
            : $"{_session.Name}　取得済み {_session.LastSequence}回";
        _outputDirBox.Text = OutputRoot ?? "（設定ファイルの読み込み後に表示）";
        _outputDirModeLabel.Text = _selectedOutputDir == null ? "既定（設定ファイルの outputDir）" : "";
        var excelPath = _session?.ExcelPath ?? _selectedExcelPath;
        _excelPathBox.Text = excelPath ?? "（既定：テストフォルダ内に作成）";
        _excelModeLabel.Text = excelPath == null
            ? ""
            : File.Exists(excelPath) ? "既存ファイルに追記" : "新規作成";
        RefreshBaseList();
        UpdateCaptureButton();
        RefreshRetakeScreenList();
    }

    private const string NewScreenText = "新しい画面として追加";

    /// <summary>
    /// 取り直し先の選択肢を作る：新しい画面として追加する／画面一覧にある各画面／（その画面が分割されていたら）個々の枚。
    /// </summary>
    private void RefreshRetakeScreenList()
    {
        _retakeScreenBox.BeginUpdate();
        _retakeScreenBox.Items.Clear();
        _retakeScreenBox.Items.Add(NewScreenText);
        foreach (var parts in (_session?.ListScreens() ?? [])
            .GroupBy(s => s.Number)
            .Reverse()
            .Select(g => g.ToList()))
        {
            _retakeScreenBox.Items.Add(new RetakeChoice(parts));
            if (parts.Count > 1)
                foreach (var screen in parts)
                    _retakeScreenBox.Items.Add(new RetakeChoice([screen], parts.Count));
        }
        _retakeScreenBox.SelectedIndex = 0;
        _retakeScreenBox.EndUpdate();
        UpdateScreenButton();
    }

    /// <summary>画面保存ボタン・続きを保存ボタンの表示と、開始行の案内を更新する。</summary>
    private void UpdateScreenButton()
    {
        var retake = _retakeScreenBox.SelectedItem as RetakeChoice;
        _screenButton.Text = retake == null
            ? "画面を保存"
            : $"{retake.Label} を取り直す";

        var latest = _session?.LatestScreen;
        var nextPart = latest == null ? 0 :
            (_session!.ListScreens().Where(s => s.Number == latest.Number)
                .Max(s => s.Part)) + 1;
        _continueButton.Text = latest == null
            ? "続きを保存（分割）"
            : $"画面{latest.Number:00} の続きを保存（{nextPart}枚目）";
        _continueButton.Enabled = latest != null && retake == null && _screenButton.Enabled;
        var nextScreenRow = EvidenceTool.Services.ExcelWriter.NextScreenRow(_session?.ListScreens() ?? []);
        _screenRowHint.Text = $"※ 開始行が空欄なら {nextScreenRow} 行目から（画像を手で動かした後などは行を指定）。"
            + "縦長は2枚目以降を「続きを保存」。上の欄で画面を選ぶと、その画像だけ取り直し";
    }

    // 「前」は緑系・「後」は青系に変えて、取得ボタンの表示で押し間違いを防ぎます
    private static readonly Color CaptureBeforeColor = Color.FromArgb(46, 125, 50);
    private static readonly Color CaptureAfterColor = Color.FromArgb(21, 101, 192);
    private static readonly Color CaptureBusyColor = Color.FromArgb(158, 158, 158);

    private void UpdateCaptureButton()
    {
        if (_capturing)
        {
            _captureButton.Text = "取得中...";
            _captureButton.BackColor = CaptureBusyColor;
            return;
        }
        var label = _labelBox.Text.Trim();
        var last = _session?.LastSequence ?? 0;
        var baseNumber = RetakeBaseSequence();
        var retakeSequence = baseNumber ?? last;
        var fresh = last == 0;
        var remake = fresh || retakeSequence >= last
            ? null : $"#{retakeSequence + 1:00} を取り直し";
        var newBase = _asBaseBox.Checked && !fresh;
        _captureButton.Text = "取得してExcel出力 (F5)\n"
            + (fresh ? $"［{label}前（初回）］"
                : newBase ? $"［{label}前（前として取得：比較なし{(remake != null ? "・" + remake : "")}）］"
                : remake == null ? $"［{label}後（比較元 #{retakeSequence:00}）］"
                : $"［{label}後（{remake}）］");
        _captureButton.BackColor = _config == null ? CaptureBusyColor
            : fresh || newBase ? CaptureBeforeColor
            : CaptureAfterColor;
    }

    /// <summary>区分名を前／後の表示に反映する（取得ボタンにも反映される）。</summary>
    private void UpdateLabelPreview()
    {
        var label = _labelBox.Text.Trim();
        _labelPreview.Text = $"→ 区分：{label}前 / {label}後"
            + "　（変更するまで引き継ぎ。空欄なら「前」「後」）";
        UpdateCaptureButton();
    }

    private static string SequenceRange(int first, int last)
        => first == last ? $"#{first:00}" : $"#{first:00}～#{last:00}";

    /// <summary>取り直しを切り替えたら、選択を一番新しい回に戻す。</summary>
    private void OnRetakeChanged()
    {
        if (_baseBox.Items.Count > 0)
            _baseBox.SelectedIndex = 0;
        _baseBox.Enabled = _retakeBox.Checked;
        UpdateCaptureButton();
    }

    /// <summary>取り直す回を選んでいれば、その1つ前の取得番号を返す。</summary>
    private int? RetakeBaseSequence()
        => _retakeBox.Checked && _baseBox.SelectedItem is RetakeDataChoice choice
            ? choice.BaseSequence : null;

    /// <summary>取り直す回の一覧を新しい順に作る。</summary>
    private void RefreshBaseList()
    {
        var selected = (_baseBox.SelectedItem as RetakeDataChoice)?.Target.Sequence;
        var snapshots = _session?.ListSnapshots() ?? [];
        var choices = snapshots.Zip(snapshots.Skip(1), (previous, s) => new RetakeDataChoice(s, previous.Sequence))
            .Reverse()
            .ToList();

        _baseBox.BeginUpdate();
        _baseBox.Items.Clear();
        foreach (var choice in choices)
            _baseBox.Items.Add(choice);
        if (choices.Count > 0)
            _baseBox.SelectedIndex = Math.Max(0, choices.FindIndex(c => c.Target.Sequence == selected));
        _baseBox.EndUpdate();
        if (choices.Count == 0)
            _retakeBox.Checked = false;
        _retakeBox.Enabled = choices.Count > 0;
        _baseBox.Enabled = _retakeBox.Checked;
    }

    private sealed record RetakeDataChoice(EvidenceTool.Models.SnapshotInfo Target, int BaseSequence)
    {
        public override string ToString() => $"{Target}  を取り直す";
    }

    // ---- 画面エビデンス取得 ----
    private const string AllBrowsersText = "すべて";
    private const string FullPageModeText = "ページ全体（スクロールして結合）";
    private const string WindowModeText = "ウィンドウ全体（表示範囲）";

    /// <summary>画面の取り直しの選択肢（画面全体、または分割された1枚）。</summary>
    private sealed record RetakeChoice(IReadOnlyList<EvidenceTool.Models.ScreenInfo> Parts, int TotalParts = 0)
    {
        public EvidenceTool.Models.ScreenInfo First => Parts[0];
        public bool IsSinglePart => TotalParts > 1;
        public string Label => IsSinglePart ? First.PartLabel : $"画面{First.Number:00}";

        public override string ToString()
            => IsSinglePart
                ? $"　└ {First.PartLabel}（{First.Part}/{TotalParts}枚目）だけ  {First.TakenAt:HH:mm:ss}"
                : First + (Parts.Count > 1 ? $"（分割 {Parts.Count}枚をまとめて）" : "");
    }
}
