/*
 * Groups string product identifiers for advert and fund purchases as constants on structs that
 * hold no instance data.
 */
namespace WelteRel.Common.Enums
{
    public struct AdProducts
    {
        public const string Print = "ad_print";
        public const string Billboard = "ad_billboard";
        public const string Online = "ad_online";
        public const string TV = "ad_tv";
    };

    public struct FundProducts
    {
        public const string Fund50 = "funds_50";
        public const string Fund100 = "funds_100";
        public const string Fund300 = "funds_300";
    };
}
