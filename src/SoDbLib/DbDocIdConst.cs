/*
 * Holds three internal string constants for database document ids, each ending in an underscore.
 */
namespace SoDbLib
{
    internal static class DbDocIdConst
    {
        internal const string UserPreference = "ap_up_";

        internal const string RootGroup = "ap_rg_";

        internal const string Versions = "ap_vh_";
    }
}
