/*
 * What a thermal printout or PDF report includes. Each option has one value that leaves the part
 * out (No) and the values that print it.
 */
namespace Peldetix.Service.Models;

public enum PrintingLogo
{
    Standard
}

public enum PrintingTransformerHeader
{
    No,
    Full
}

public enum PrintingInspectionHeader
{
    No,
    Normal
}

public enum PrintingResults
{
    No,
    Normal
}

public enum PrintingSkipEmptyResults
{
    No,
    Skip
}
