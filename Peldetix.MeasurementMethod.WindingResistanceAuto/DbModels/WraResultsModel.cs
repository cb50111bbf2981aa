/*
 * Top-level stored WRA result document. The constructor sets Kind to WRA, both tap counts start at
 * 1, and MeasureResults holds one WraResults group per string key.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.TestObject.AutoTransformer.DbModels;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels
{
    public class WraResultsModel : MeasurementResultBase
    {
        /// <summary>
        /// Needs to incremented when structural changes are done
        /// </summary>
        public const int ActualDocumentVersion = 1;

        public WraResultsModel()
        {
            Kind = MeasurementKind.WRA;
        }
        /// <summary>
        /// On an int, Required never fails because a value type always has a value. DefaultValue is
        /// only metadata; the initializer is what sets 1.
        /// </summary>
        [Required]
        [DefaultValue(1)]
        public int HSideTapCount { get; set; } = 1;
        [Required]
        [DefaultValue(1)]
        public int XSideTapCount { get; set; } = 1;
        [Required]
        public Dictionary<string, WraResults> MeasureResults { get; set; } = [];


        /// <summary>
        /// Returns the constant above, so this class reports its current structure version through
        /// the base class override.
        /// </summary>
        public override int GetActualDocumentVersion() => ActualDocumentVersion;
    }
}
