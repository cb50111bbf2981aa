namespace Peldetix.MeasurementMethod.MagneticBalance.Dtos
{
    /// <summary>
    /// Names shared with the views and the report; the graph list is the default report selection.
    /// </summary>
    public static class MbConstants
    {
        public const string MagneticBalanceView = "MagneticBalanceView";

        public const string GraphMagneticBalance = "MB-GraphMagneticBalance";

        public static readonly string[] AllReportGraphs = { GraphMagneticBalance };
    }
}
