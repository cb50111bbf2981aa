/*
 * Keeps the selection state for a winding-resistance view. The allowed connection alternatives are
 * copied once at construction, and the current choice is kept in step with the shared settings
 * object. The display flags read and write straight through to that settings object, so changes
 * land there. ActiveMeasure is worked out again from the current selection on every read.
 */
using System.Collections.Generic;
using Peldetix.Device.TransformerTable;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst.DbModels;

namespace Peldetix.MeasurementMethod.WindingResistancePst {
    internal class WrpsMethodView {

        private readonly List<Transformer.ePPPN> _allowedConnectionAlternatives = new List<Transformer.ePPPN>();

        public WrpsMethodView(List<Transformer.ePPPN> connectionAlternatives, WrpsMethodViewSettings viewSettings) {

            ViewSettings = viewSettings;
            // The list must be filled before SelectConnection runs, because that call checks
            // against it.
            _allowedConnectionAlternatives.AddRange(connectionAlternatives);

            // If the stored setting is not in the allowed list, SelectedConnection keeps the
            // enum's default value and the settings are left unchanged.
            SelectConnection(ViewSettings.SelectedConnectionEnum);
        }

        public WrpsMethodViewSettings ViewSettings { get; }
        public Transformer.ePPPN SelectedConnection { get; private set; }

        public IEnumerable<Transformer.ePPPN> AllowedConnectionAlternatives {
            get { return _allowedConnectionAlternatives; }
        }

        public bool? DisplayCorrectedValues {
            get { return ViewSettings.DisplayCorrectedValues; }
            set { ViewSettings.DisplayCorrectedValues = value; }
        }

        public bool DisplayXSide {
            get { return ViewSettings.DisplayXSide; }
            set { ViewSettings.DisplayXSide = value; }
        }

        public WrMeasure ActiveMeasure {
            get { return WrpsHelpers.ConvertConnectionToWrMeasure(SelectedConnection); }
        }

        /// <summary>
        /// Selects the alternative. If an unsuppored alternative is selected then the currently selected alternative is returned.
        /// </summary>
        public Transformer.ePPPN SelectConnection(Transformer.ePPPN connection) {

            // An alternative outside the list is ignored, so both the property and the settings
            // keep their earlier value.
            if (_allowedConnectionAlternatives.Contains(connection)) {
                SelectedConnection = connection;
                // Writes the choice back to the shared settings so it is stored with them.
                ViewSettings.SelectedConnectionEnum = connection;
            }

            return SelectedConnection;
        }
    }
}
