/*
 * Codes for the kinds of extra box views and for where a pull was started from; in both enums 0
 * means none or unknown.
 */
namespace VelreNex.WelriVo
{
    public enum ExtraBoxType
    {
        KExtraBoxUnknown = 0,
        KExtraBoxTreasureBox = 1,
        KExtraBoxGambleView = 2,
        KExtraBoxTvView = 3,
        KExtraBoxJYOrder = 4,
        KextraBoxJYRecption = 5
    }

    public enum PullJiaoYouFrom
    {
        FromNone = 0,
        FromSendgift = 1,
        FromOrderModule = 2
    }
}
