/*
 * Holds the string prefixes of security identifiers for on-premises and Azure AD accounts.
 */
namespace Dalvavia.ADIdentity
{
    public sealed class Constants
    {
        public const string SID_PREFIX_ONPREMISE_AD = "S-1-5-21-";
        public const string SID_PREFIX_AZURE_AD = "S-1-12-1-";
    }
}
