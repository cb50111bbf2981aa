/*
 * Holds a result curve: axis maxima for display and a point list that is read and written through
 * a custom JSON converter instead of the default list format.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldetix.MeasurementMethod.Demagnetization.JsonConverters;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  class DemagResultGraph
  {
    public DemagResultGraph()
    {
    }

    public float XAxisMaximum { get; set; }

    public float YAxisMaximum { get; set; }

    [JsonConverter(typeof(DemagPointListJsonConverter))]
    public List<DemagPoint> Points { get; set; } = new List<DemagPoint>();
  }
}
