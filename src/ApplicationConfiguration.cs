/// <summary>
/// ApplicationConfiguration.Initialize() が参照する起動設定
/// （視覚スタイル・テキスト描画）を用意する。
/// </summary>
static class ApplicationConfiguration
{
    /// <summary>
    /// Turns on visual styles and sets GDI-based TextRenderer as the default text rendering before
    /// forms exist.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
