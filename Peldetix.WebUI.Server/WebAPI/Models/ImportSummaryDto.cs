namespace Peldetix.WebUI.Server.WebAPI.Models
{
    /// <summary>
    /// Counts of an import; a summary succeeds while every part added to it succeeded.
    /// </summary>
    public class ImportSummaryDto
    {
        public bool Success { get; set; } = true;
        public int NewTestObjects { get; set; }
        public int ExistingTestObjects { get; set; }
        public int NewInspections { get; set; }
        public int ExistingInspections { get; set; }

        public void Add(ImportSummaryDto other)
        {
            Success &= other.Success;
            NewTestObjects += other.NewTestObjects;
            ExistingTestObjects += other.ExistingTestObjects;
            NewInspections += other.NewInspections;
            ExistingInspections += other.ExistingInspections;
        }
    }
}
