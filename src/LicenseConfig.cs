/*
 * Holds the licence flag and the purchase links; the watermark flag is derived from IsPro on each
 * read.
 */
namespace Scriptia
{
    public static class LicenseConfig
    {
        // 製品版として認証済みか (LicenseManager だけが設定する)
        public static bool IsPro { get; internal set; }

        // 無料お試し版の間はプレビューと印刷に透かしを入れる
        public static bool ShowWatermark => !IsPro;

        // 購入ページ (未開設: PurchaseWindow は「準備中」と表示する)
        public static string VectorUrl { get; } = "";
        public static string BoothUrl { get; } = "https://your-shop.booth.pm/";
        public static string NoteUrl { get; } = "https://note.com/";
    }
}
