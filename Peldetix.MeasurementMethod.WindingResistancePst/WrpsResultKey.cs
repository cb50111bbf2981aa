/*
 * Turns a connection alternative into a string key. Each of the five handled enum members maps to
 * its own name; for example, PST_RX_PN gives "PST_RX_PN".
 */
using System;
using Peldetix.Device.TransformerTable;

namespace Peldetix.MeasurementMethod.WindingResistancePst {
    internal class WrpsResultKey {

        public WrpsResultKey(Transformer.ePPPN alternative) {

            Key = CreateKey(alternative);
        }

        public string Key { get; }


        /// <summary>
        /// Returns its argument unchanged, so null or any text passes through without being checked
        /// against the enum names.
        /// </summary>
        public static string CreateKey(string alternative) {

            return alternative;
        }

        public static string CreateKey(Transformer.ePPPN alternative) {
            switch (alternative) {
                case Transformer.ePPPN.PST_RH_PP:
                    return "PST_RH_PP";
                case Transformer.ePPPN.PST_RH_PN:
                    return "PST_RH_PN";
                case Transformer.ePPPN.PST_RX_PP:
                    return "PST_RX_PP";
                case Transformer.ePPPN.PST_RX_PN:
                    return "PST_RX_PN";
                case Transformer.ePPPN.PST_RHX:
                    return "PST_RHX";

                default:
                    // Any other enum value throws, so the constructor fails for alternatives not
                    // listed above.
                    throw new ArgumentOutOfRangeException(nameof(alternative), alternative, null);
            }
        }
    }
}
