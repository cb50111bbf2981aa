/*
 * Holds one chart data point: a text Label drawn under the x axis and two float values. Line and
 * Pie plot Val, while Scatter uses Val as x and LabelValue as y.
 */
namespace Peldetix.Device.Driver.Lib.Chart
{
    public class PointObject
    {
        public string Label { get; set; }

        public float LabelValue { get; set; }

        public float Val { get; set; }

        public PointObject()
        {
        }
    }
}
