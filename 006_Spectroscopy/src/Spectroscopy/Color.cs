namespace Obrinex.Spectroscopy
{
    /// <summary>
    /// Plotting color of a spectrum or data set. Color.EMPTY means "not set":
    /// the plotter then picks a color from its palette.
    /// </summary>
    public struct Color
    {
        /// <summary>
        /// Built by the parameterless constructor, i.e. default(Color).
        /// </summary>
        public static readonly Color EMPTY = new Color();
    }
}
