/*
 * Declares a delegate that maps one Packet to another, plus enums naming event categories and
 * web-station replies.
 */
using App.Credentials;

namespace Codec
{
    public delegate Packet Transform(Packet packet);

    public enum Category
    {
        PrimaryValue, StopRequest, Cancel, DigitsEntered, UserCancel, SettingsChanged,
        Confirmation, ErrorDismissed, QuinaryValue, QuinaryAltValue, SenaryValue, FolderChosen,
        ProxyLogin, CheckUsbDrives, OctonaryValue, TextEntered, NonaryValue
    }

    public enum WebStationReply
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no named reply.
        /// </summary>
        Ack=1, Done=2, Retry=3, Resend=4, ThirdRank=5, ThirdRankAlt=6,
        FourthRank=7, FourthRankAlt=8, FifthRank=9, FifthRankAlt=10, SixthRank=11
    }
}
