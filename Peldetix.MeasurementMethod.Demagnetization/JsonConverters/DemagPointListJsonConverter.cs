/*
 * Stores a list of demagnetization points in JSON as an array of compact strings of the form
 * cycle;x;y. The strings are written and parsed with the invariant culture, so the decimal
 * separator does not depend on locale. Read maps each string to a point, turning any malformed
 * entry into a sentinel with cycle -1. It then keeps only points whose cycle is positive, so bad
 * entries are dropped instead of failing deserialization.
 */
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldetix.MeasurementMethod.Demagnetization.JsonConverters
{
    internal class DemagPointListJsonConverter : JsonConverter<List<DemagPoint>>
    {
        /// <summary>
        /// Sentinel returned for unparsable entries; its cycle of -1 is what the filter in Read
        /// removes.
        /// </summary>
        private static readonly DemagPoint EmptyDemagPoint = new(-1, 0, 0);

        public override List<DemagPoint> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var points = JsonSerializer.Deserialize<string[]?>(ref reader, options);
            // The > 0 filter removes the sentinels and also any entry with cycle 0. A JSON null
            // array yields an empty list.
            return points?
                .Select(ConvertFromString)
                .Where(x => x.CycleNr > 0)
                .ToList() ?? new ();
        }

        public override void Write(Utf8JsonWriter writer, List<DemagPoint> value, JsonSerializerOptions options)
        {
            var points = value.Select(ConvertToString);
            JsonSerializer.Serialize<IEnumerable<string>>(writer, points, options);
        }

        /// <summary>
        /// Example: "3;1.5;-0.02" gives cycle 3, X 1.5, Y -0.02. "3;1.5" (two fields), "x;1;2" or a
        /// blank string gives the sentinel.
        /// </summary>
        public static DemagPoint ConvertFromString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return EmptyDemagPoint;
            }
            try
            {
                var values = value.Split(';');
                if (values.Length != 3)
                {
                    return EmptyDemagPoint;
                }

                if (!int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cycleNr)
                    || !float.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !float.TryParse(values[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    return EmptyDemagPoint;
                }

                return new DemagPoint(cycleNr, x, y);
            }
            catch (Exception)
            {
                return EmptyDemagPoint;
            }
        }


        public static string ConvertToString(DemagPoint value)
        {
            // Inverse of ConvertFromString: cycle 3, X 1.5, Y -0.02 is written as "3;1.5;-0.02".
            return String.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", value.CycleNr, value.X, value.Y);
        }
    }
}
