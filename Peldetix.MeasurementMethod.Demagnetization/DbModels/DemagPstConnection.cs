/*
 * Lists the tester wiring options, which are written to JSON by name rather than by number.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  [JsonConverter(typeof(JsonStringEnumConverter))]
  public enum DemagPstConnection
  {
    Dd0D12,
    Dd0D13,
    Yy0
  }
}
