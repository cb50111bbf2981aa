/*
 * Stores the results document of a demagnetization test: the last result and the curve. The
 * override reports document version 1.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  class DemagResultsModel : MeasurementResultBase
  {
    public const int ActualDocumentVersion = 1;

    public DemagResultsModel()
    {
      Kind = MeasurementKind.Demagnetization;
    }

    public DemagResult LastResult { get; set; }

    public DemagResultGraph Graph { get; set; }

    public override int GetActualDocumentVersion() => ActualDocumentVersion;
  }
}
