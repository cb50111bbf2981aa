/*
 * Holds the message type names, each equal to its own constant's name.
 */
namespace Peldetix.MeasurementMethod.Demagnetization.Dtos
{
  static class DemagMessageTypes
  {
    public const string DemagResult = nameof(DemagResult);
    public const string DemagViewResults = nameof(DemagViewResults);
  }
}
