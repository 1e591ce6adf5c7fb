/*
 * Declares three enumerations for a panel corner, a panel tab and a basis, each numbered from zero
 * in declaration order.
 */
namespace GexLevels
{
    public enum GexPanelCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }

    public enum GexPanelTab
    {
        Levels,

        Context,

        Strikes,
        Fear,
    }

    public enum GexBasis
    {
        SignedFlow,
        SettlementOI,
        EstimatedOI
    }
}
