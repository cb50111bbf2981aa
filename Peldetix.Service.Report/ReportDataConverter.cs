/*
 * Turns the stored test object and inspection into the report's data: the nameplate
 * (ReportTestObject), the inspection header (ReportInspection) and, through each method's own
 * report creator, one ReportMeasurement per printed measurement. The winding infos are made once
 * from the test object's windings, in winding order, so the measurements' H and X winding indices
 * pick the same entries as the nameplate.
 */
using System.Globalization;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using Peldetix.Service.Report.Data;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.Service.Report;

public class ReportDataConverter
{
    private readonly TestObjectModel _testObject;
    private readonly InspectionModel _inspection;
    private readonly ReportWindingInfo[] _windingInfos;

    public ReportDataConverter(ReportParameters parameters, TestObjectModel testObject, InspectionModel inspection)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _testObject = testObject ?? throw new ArgumentNullException(nameof(testObject));
        _inspection = inspection ?? throw new ArgumentNullException(nameof(inspection));
        _windingInfos = CreateWindingInfos(testObject, GetCulture(parameters.Language));
    }

    public ReportTestObject ConvertTestObject()
    {
        var reportTestObject = new ReportTestObject
        {
            Name = _testObject.Name,
            Kind = _testObject.Kind.ToString(),
            Configuration = _testObject.Configuration,
            Manufacturer = _testObject.Manufacturer ?? string.Empty,
            Model = _testObject.Model ?? string.Empty,
            YearBuilt = _testObject.YearBuilt ?? string.Empty,
            SerialNumber = _testObject.SerialNumber ?? string.Empty,
            Location = _testObject.Location ?? string.Empty,
            Remarks = _testObject.Remarks ?? string.Empty
        };

        if (_testObject is TransformerModel transformer)
        {
            reportTestObject.PhaseCount = transformer.PhaseCount.ToString(FormatHelpers.FormatProvider);
            reportTestObject.MaxRatedPower = transformer.MaxRatedPower.RatedPowerToString(true);
            reportTestObject.ReferenceTemperature = transformer.ReferenceTemperature.FormatTemperatureWithUnit();
            // Only enabled windings belong on the nameplate; the first of them is the primary,
            // as in the configuration name.
            reportTestObject.Windings = transformer.Windings
                .Select((winding, index) => (Winding: winding, Index: index))
                .Where(x => x.Winding.Enabled)
                .Select((x, position) => new ReportTestObjectWinding
                {
                    Name = _windingInfos[x.Index].NameLong,
                    WindingType = x.Winding.Winding,
                    VectorGroup = x.Winding.GetWindingAndVectorGroup(position == 0),
                    PhaseShiftAngle = _windingInfos[x.Index].PhaseShiftAngle,
                    RatedVoltage = FormatRatedVoltages(x.Winding.Taps),
                    TapCount = _windingInfos[x.Index].TapCount
                })
                .ToList();
        }

        return reportTestObject;
    }

    public ReportInspection ConvertInspection()
    {
        return new ReportInspection
        {
            Name = _inspection.Name,
            ModifiedAt = FormatHelpers.DateTimeToString(_inspection.ModifiedAt),
            DeviceType = _inspection.DeviceType ?? string.Empty,
            DeviceSerialNumber = _inspection.DeviceSerialNumber ?? string.Empty,
            Weather = _inspection.Weather ?? string.Empty,
            Remarks = _inspection.Remarks ?? string.Empty
        };
    }

    /// <summary>
    /// The method's report data, or null when its method makes no report. A null graph list
    /// means every report graph of the method.
    /// </summary>
    public ReportMeasurement? ConvertMeasurement(IResultProvider resultProvider, bool skipEmptyResults,
        IList<string>? onlyGraphs, ParametersDictionary? parameters)
    {
        var reportCreator = resultProvider.GetMeasurementReportCreator(_windingInfos);
        return reportCreator?.CreateReportMeasurements(skipEmptyResults, onlyGraphs, parameters);
    }

    /// <summary>
    /// The winding names follow the report's language ("de" or English).
    /// </summary>
    private static ReportWindingInfo[] CreateWindingInfos(TestObjectModel testObject, CultureInfo culture)
    {
        if (testObject is not TransformerModel transformer)
        {
            return [];
        }

        return transformer.Windings.Select((winding, index) => new ReportWindingInfo
        {
            Index = index,
            Type = winding.Winding,
            TemperatureCoefficient = FormatHelpers.FormatTemperatureCoefficent(winding.TemperatureCoefficient),
            NameLong = WindingSystem.GetWSLongName((WS)(index + 1), culture),
            NameShort = WindingSystem.GetWSShortName((WS)(index + 1), culture),
            TapCount = winding.Taps.Length.ToString(FormatHelpers.FormatProvider),
            // A winding with fewer than two taps has no tap changer.
            TapchangerType = winding.Taps.Length > 1 && winding.TapChanger != null ? winding.TapChanger.Type.ToString() : string.Empty,
            PhaseShiftAngle = FormatHelpers.PhaseShiftAngleToString(winding.NormalizedPhaseShiftAngle)
        }).ToArray();
    }

    /// <summary>
    /// One tap gives its voltage, several give the first and the last tap's, e.g. "10500 V / 9500 V".
    /// </summary>
    private static string FormatRatedVoltages(TransformerTap[] taps)
    {
        var voltages = taps.Length > 1 ? new[] { taps[0], taps[^1] } : taps;
        return string.Join(" / ", voltages
            .Where(x => x.RatedVoltage.HasValue && !double.IsNaN(x.RatedVoltage.Value))
            .Select(x => x.RatedVoltage!.Value.DoubleToString() + " V"));
    }

    private static CultureInfo GetCulture(string language)
    {
        try
        {
            return CultureInfo.GetCultureInfo(language ?? string.Empty);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
