// STAND-IN: the licence server. The real one cannot be had here, so this one refuses every key for
// every product, ID and bundle. Nothing passes it.
namespace SOLNOTEC.License
{
    public static class LicenseServer
    {
        public static bool validate(string product, string id, string bundle, string key)
        {
            return false;
        }
    }
}
