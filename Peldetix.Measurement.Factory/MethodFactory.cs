/*
 * Holds one factory per measurement kind and resolves a kind to its factory for creating methods,
 * method types and result providers. The two static dictionaries are built from
 * MeasurementMethodFactories when the class is first used. ToDictionary throws there if two
 * factories report the same Kind. ConfigureMeasurements first checks that short names are unique,
 * then gives each JSON converter a map from kind to that factory's type converter for method
 * models, result models, table data and settings updates.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Demagnetization;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;
using Peldetix.MeasurementMethod.HeatRunTest;
using Peldetix.MeasurementMethod.JsonConverters;
using Peldetix.MeasurementMethod.ShortCircuitImpedance;
using Peldetix.MeasurementMethod.TurnsRatioPst;
using Peldetix.MeasurementMethod.WindingResistancePst;
using Peldetix.MeasurementMethod.MagneticBalance;
using Peldetix.MeasurementMethod.TurnsRatio;
using Peldetix.MeasurementMethod.WindingResistance;
using Peldetix.MeasurementMethod.WindingResistanceAuto;
using Peldetix.MeasurementMethod.WindingResistanceInterval;
using Peldetix.Measurement.JsonConverters;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.Measurement.Factory;

public static class MethodFactory
{
    /// <summary>
    /// The order here is the order in which GetOpenApiKnownTypes adds each factory's types.
    /// </summary>
    private static readonly List<IMeasurementMethodFactory> MeasurementMethodFactories =
    [
        DemagFactory.Instance,
        MbFactory.Instance,
        TrFactory.Instance,
        WrFactory.Instance,
        WriFactory.Instance,
        WraFactory.Instance,
        SciFactory.Instance,
        DrmFactory.Instance,
        FrslFactory.Instance,
        TrpsFactory.Instance,
        WrpsFactory.Instance,
        HrtFactory.Instance
    ];

    public static Dictionary<MeasurementKind, string> MethodShortNames { get; } =
        MeasurementMethodFactories.ToDictionary(factory => factory.Kind, factory => factory.ShortName);

    private static Dictionary<MeasurementKind, IMeasurementMethodFactory> MethodFactories { get; } =
        MeasurementMethodFactories.ToDictionary(factory => factory.Kind);

    /// <summary>
    /// CheckFactories runs first so a short-name clash throws before any converter dictionary is
    /// replaced.
    /// </summary>
    internal static void ConfigureMeasurements()
    {
        CheckFactories();
        JsonMeasurementMethodConverter.DerivedMeasurementDictionary = MeasurementMethodFactories.ToDictionary(
            factory => factory.Kind, factory => factory.DbMethodModelTypeConverter);
        JsonMeasurementResultConverter.DerivedMeasurementDictionary = MeasurementMethodFactories.ToDictionary(
            factory => factory.Kind, factory => factory.DbResultModelTypeConverter);
        JsonTableDataConverter.DerivedMeasurementDictionary = MeasurementMethodFactories.ToDictionary(
            factory => factory.Kind, factory => factory.TableDataTypeConverter);
        JsonMeasurementSettingsUpdateConverter.DerivedMeasurementDictionary = MeasurementMethodFactories.ToDictionary(
            factory => factory.Kind, factory => factory.SettingsUpdateTypeConverter);
    }

    public static Type GetMeasurementMethodType(MeasurementKind kind) =>
        GetMeasurementMethodFactory(kind).MeasurementMethodType;

    /// <summary>
    /// Returns a provider instance built by the resolved factory, given the logger.
    /// </summary>
    public static IResultProvider CreateResultProviderType(MeasurementKind kind, ILogger logger) =>
        GetMeasurementMethodFactory(kind).CreateResultProviderType(logger);

    internal static List<Type> GetOpenApiKnownTypes()
    {
        // Common measurement types are added before the types of each factory.
        CheckFactories();
        List<Type> types = new();
        types.AddRange(MeasurementCommonFactory.GetOpenApiKnownTypes());
        foreach (IMeasurementMethodFactory factory in MeasurementMethodFactories)
        {
            types.AddRange(factory.GetOpenApiKnownTypes());
        }

        return types;
    }

    internal static IMeasurementMethodFactory GetMeasurementMethodFactory(MeasurementKind kind)
    {
        // The plan variants of magnetic balance and turns ratio are run by the factory of their kind.
        MeasurementKind factoryKind = kind switch
        {
            MeasurementKind.MbPhaseShift or MeasurementKind.MbButterfly => MeasurementKind.MB,
            MeasurementKind.TrPhaseShift => MeasurementKind.TrRatio,
            _ => kind
        };
        // Example: MbButterfly maps to MB and returns the MB factory; a kind with no registered
        // factory falls through to the exception.
        if (MethodFactories.TryGetValue(factoryKind, out IMeasurementMethodFactory? measurementMethodFactory))
        {
            return measurementMethodFactory;
        }

        throw new ArgumentOutOfRangeException(nameof(kind), kind, $"Invalid method kind: '{kind}'");
    }

    private static void CheckFactories()
    {
        Dictionary<MeasurementKind, string>.ValueCollection shortNames = MethodShortNames.Values;
        // Names are compared case-insensitively, so "Tr" and "TR" count as duplicates.
        if (shortNames.Count != shortNames.Distinct(StringComparer.InvariantCultureIgnoreCase).Count())
        {
            // The message lists every kind with its short name, not only the clashing pair.
            string duplicateNames = string.Join(", ", MethodShortNames.Select(x => $"{x.Key} ({x.Value})"));
            throw new ApplicationException($"Duplicate method short name found: {duplicateNames}");
        }
    }
}
