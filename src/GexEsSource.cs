/*
 * Declares the two selectable source values, SPY and SPX.
 */
namespace GexLevels {
    public enum GexEsSource { SPY, SPX }
}
