using App.Credentials;

namespace Codec
{
    /// <summary>
    /// Returns the packet to use in place of the one passed in, so a handler can swap or rewrite a
    /// frame.
    /// </summary>
    public delegate Packet Transform(Packet packet);

    public enum Category
    {
        PrimaryValue, PrimaryAltValue, SecondaryValue, SecondaryAltValue, TertiaryValue, TertiaryAltValue,
        QuaternaryValue, QuaternaryAltValue, QuinaryValue, QuinaryAltValue, SenaryValue, SenaryAltValue,
        SeptenaryValue, SeptenaryAltValue, OctonaryValue, OctonaryAltValue, NonaryValue
    }

    /// <summary>
    /// Numbering starts at 1, so a zero value matches no named member.
    /// </summary>
    public enum Priority
    {
        FirstRank=1, FirstRankAlt=2, SecondRank=3, SecondRankAlt=4, ThirdRank=5, ThirdRankAlt=6,
        FourthRank=7, FourthRankAlt=8, FifthRank=9, FifthRankAlt=10, SixthRank=11
    }
}
