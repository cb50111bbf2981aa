/*
 * Lists the step options, which are written to JSON by name, so renaming a member changes stored
 * data.
 */
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  [JsonConverter(typeof(JsonStringEnumConverter))] 
  public enum DemagStep
  {
    Fine70A,
    Fine80A,
    Fine85A,
    Fine90A,
    Fine95A
  }
}
