/*
 * Pairs the view header with the list of extended interval results.
 */
using System.Collections.Generic;

namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtViewResultsDto : HrtViewHeader
{
    public List<HrtResultExtended> Results { get; set; } = new List<HrtResultExtended>();
}
