/*
 * Registers the winding resistance interval test with the host: kind, short name, method type, the
 * four JSON type converters, result providers and new licence-checked method models.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistanceInterval;

/// <summary>
/// Describes the interval test to the host and creates its result providers and new method models.
/// </summary>
public class WriFactory : IMeasurementMethodFactory
{
    /// <summary>
    /// The private constructor runs once, on the first read of Instance, and checks the factory
    /// there.
    /// </summary>
    private static readonly Lazy<WriFactory> lazy = new(() => new WriFactory());
    public static WriFactory Instance => lazy.Value;

    public MeasurementKind Kind { get; } = WriHelpers.WrIntervalKind;
    public string ShortName { get; } = WriHelpers.Shortname;
    public Type MeasurementMethodType { get; } = typeof(WriMethod);
    /// <summary>
    /// These converters map the shared base types to this method's concrete types: table data,
    /// settings update, method model and results model.
    /// </summary>
    public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(WriTableData));
    public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(WriSettingsUpdateDto));
    public TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(WriMethodModel));
    public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(WriResultsModel));

    private WriFactory()
    {
        ((IMeasurementMethodFactory)this).CheckFactory();
    }

    public IResultProvider CreateResultProviderType(ILogger logger) => new WriResultProvider(logger);

    /// <summary>
    /// A model is made only for a transformer test object whose licence options include the
    /// firmware option. In every other case the result is null even though the return type is not
    /// nullable, so callers must check it.
    /// </summary>
    public Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
    {
        if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && WriHelpers.CheckLicense(validOptions))
        {
            var model = new WriMethodModel();
            // With no connection alternatives, FirstOrDefault yields the enum's default value,
            // whose name is stored. The phase line needs at least one available phase. TestCount
            // then equals MeasurementCount, 30 by default.
            model.Settings.Connection = transformerMethodInfo.ConnectionAlternatives.FirstOrDefault().ToString();
            model.Settings.Phase = transformerMethodInfo.AvailablePhases[0];
            model.TestCount = WriHelpers.CalculateTestCount(model.Settings);
            return model;
        }

        return null!;
    }

    public List<Type> GetOpenApiKnownTypes()
    {
        // Collects every public, non-abstract type of this assembly whose namespace ends in
        // ".Dtos". The method model lives in the DbModels namespace, so the filter misses it and
        // it is added by hand.
        var knownTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
        knownTypes.Add(typeof(WriMethodModel));
        return knownTypes;
    }
}
