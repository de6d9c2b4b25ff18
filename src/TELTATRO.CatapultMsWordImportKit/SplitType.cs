/*
 * Four split kinds: SplitOnStyle, PageBreak, MaxCharLimitReached and None.
 */
namespace TELTATRO.CatapultMsWordImportKit
{
    public enum SplitType
    {
        SplitOnStyle,
        PageBreak,
        MaxCharLimitReached,
        None
    }
}
