/*
 * Converts a System.Drawing color to a WPF color by copying alpha, red, green and blue unchanged.
 */
namespace WPC40
{
    public static class WindowSettings
    {
        public static System.Windows.Media.Color Convert2MediaColor(System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
