/*
 * Turns a key into product status: only a key the licence server accepts changes the shared IsPro
 * flag.
 */
namespace Scriptia
{
    public static class LicenseManager
    {
        /// <summary>
        /// キーをライセンスサーバーに問い合わせ、有効と答えたときだけ製品版にする。
        /// </summary>
        public static bool RegisterKey(string key)
        {
            if (!LicenseServer.IsValidKey(key)) return false;
            LicenseConfig.IsPro = true;
            return true;
        }
    }
}
