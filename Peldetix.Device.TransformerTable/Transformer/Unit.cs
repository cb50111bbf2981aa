/*
 * Defines a few measurement units as shared instances, each with an index, a symbol, a quantity
 * name and a factor relative to its base unit; the private constructor means only this class can
 * create them.
 */
namespace Peldetix.Device.TransformerTable.Transformer
{
    public class Unit
    {
        public static Unit Volt = new Unit(0, "V", "Voltage");
        /// <summary>
        /// Factor is set after the constructor's default of 1, so kVolt is 1000 times the base unit
        /// while Volt and Current keep 1.
        /// </summary>
        public static Unit kVolt = new Unit(2, "kV", "Voltage") { Factor = 1000 };

        public static Unit Current = new Unit(1, "A", "Current");

        public int i;

        public string Einheit;
        public string Bez;

        /// <summary>
        /// Einheitenfaktor gegenüber Basiseinheiten
        /// </summary>
        public float Factor;

        private Unit(int i, string unit, string Bez)
        {
            this.i = i;
            Einheit = unit;
            this.Bez = Bez;
            Factor = 1;
        }
        public override string ToString() { return Einheit; }

    }
}
