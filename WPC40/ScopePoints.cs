/*
 * Describes the scope's data shapes: Channelsettings is one row of text settings with a category
 * and four channels. ScopePoints is one sample with an integer time and four double channel
 * values. ScopePointsText has the same columns held as strings.
 */
namespace WPC40
{
    // Rows of the scope's CSV file and channel settings: property order is the column order
    public class Channelsettings
    {
        public string Cat { get; set; }
        public string Ch1 { get; set; }
        public string Ch2 { get; set; }
        public string Ch3 { get; set; }
        public string Ch4 { get; set; }
    }

    public class ScopePoints
    {
        public int Time { get; set; }
        public double Channel1 { get; set; }
        public double Channel2 { get; set; }
        public double Channel3 { get; set; }
        public double Channel4 { get; set; }
    }

    public class ScopePointsText
    {
        public string Time { get; set; }
        public string Channel1 { get; set; }
        public string Channel2 { get; set; }
        public string Channel3 { get; set; }
        public string Channel4 { get; set; }
    }
}
