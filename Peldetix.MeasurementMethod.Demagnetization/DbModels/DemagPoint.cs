/*
 * A curve point made of a cycle number, an X value and a Y value that may be null.
 */
using System.Diagnostics;

namespace Peldetix.MeasurementMethod.Demagnetization.DbModels
{
  [DebuggerDisplay("({CycleNr}, {X}, {Y})")]
  record DemagPoint(int CycleNr, float X, float? Y);
}
