/*
 * Version text, also sent in the session listener's User-Agent header.
 */
namespace ItemManiaAutoRelist
{
    internal static class ProductBuildInfo
    {
        internal const string VersionText = "1.51";
    }
}
