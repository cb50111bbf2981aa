namespace Peldetix.Device.Driver.Lib.Mathematics
{
    /// <summary>
    /// The three line-to-line resistances measured on a three-phase winding.
    /// </summary>
    public class ModelTrafo_Measured
    {
        public double R12_m { get; }
        public double R23_m { get; }
        public double R31_m { get; }

        public ModelTrafo_Measured(double r12_m, double r23_m, double r31_m)
        {
            this.R12_m = r12_m;
            this.R23_m = r23_m;
            this.R31_m = r31_m;
        }
    }
}
