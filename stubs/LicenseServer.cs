// 代替品: 本物のライセンスサーバーの代わり。サーバーはここでは使えないため、どのキーも常に拒否する。
namespace Scriptia
{
    public static class LicenseServer
    {
        public static bool IsValidKey(string key)
        {
            return false;
        }
    }
}
