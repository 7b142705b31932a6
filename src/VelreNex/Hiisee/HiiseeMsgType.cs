/*
 * Message codes that tell events sent with parameters from those sent without.
 */
namespace VelreNex.Hiisee
{
    public enum HiiseeMsgType
    {
        Unknown = 0,
        HiiseeEvent = 1,
        HiiseeEventWithParam = 2,

    }
}
