using NordeVel.KeyApi;

namespace App.Server
{
    enum Marker
    {
        /// <summary>
        /// Inactive is zero and therefore the default value.
        /// </summary>
        Inactive, Active
    }

    /// <summary>
    /// Called with no arguments; returns the next event from another source, or null.
    /// </summary>
    delegate IrEvent ReaderCallback();

    enum Status
    {
        Minimal, MinimalAlt, Small, SmallAlt, Medium, MediumAlt,
        /// <summary>
        /// Values jump to 100 and 1000, so neighbouring names are not always neighbouring
        /// numbers; avoid arithmetic across groups.
        /// </summary>
        Large=100, LargeAlt, Huge, HugeAlt,
        Maximum=1000, MaximumAlt, Overflow
    }

    public enum Symbol {
        UpperA, LowerA, UpperB, LowerB, UpperC, LowerC, UpperD, LowerD, UpperE, LowerE, UpperF, LowerF,
        UpperG, LowerG, UpperH, LowerH, UpperI, LowerI, UpperJ, LowerJ, UpperK, LowerK, UpperL, LowerL,
        UpperM, LowerM, UpperN, LowerN, UpperO, LowerO, UpperP, LowerP, UpperQ, LowerQ, UpperR, LowerR,
        UpperS, LowerS, UpperT, LowerT, UpperU, LowerU, UpperV, LowerV, UpperW, LowerW, UpperX, LowerX,
        UpperY, LowerY, UpperZ, LowerZ,
        DoubleUpperA, DoubleLowerA, DoubleUpperB
    }
}
