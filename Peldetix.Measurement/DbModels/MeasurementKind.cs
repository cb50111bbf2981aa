/*
 * The measurement method kinds. A stored method, its results, tables and settings updates carry
 * their kind, and the JSON converters pick the concrete type from it. The order is that of the
 * activated kinds in MeasurementFactory, so that TurnsRatioPst is 10.
 * MbPhaseShift, TrPhaseShift and MbButterfly are test-plan variants of the magnetic balance and
 * turns ratio kinds and are run by the factory of their kind. The last four name the tests whose
 * optimal test voltage the device can detect.
 */
using System.Text.Json.Serialization;

namespace Peldetix.Measurement.DbModels;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MeasurementKind
{
    MB,
    MbPhaseShift,
    WindingResistance,
    TrRatio,
    TrPhaseShift,
    Demagnetization,
    WrInterval,
    FRSL,
    WRA,
    SciShortCircuitImpedance,
    TurnsRatioPst,
    WrpsResistance,
    DynamicResistanceMeasurement,
    HeatRunTest,
    MbButterfly,

    Magnetising,
    ExciteTest,
    SC_I,
    SC_II
}
