/*
 * Supplies the short-circuit impedance method to the host: a lazily created single instance with
 * the kind and short name, result providers, new method models for transformer test objects, and
 * the concrete types behind the shared base types for JSON and OpenAPI.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance;

public class SciFactory : IMeasurementMethodFactory
{
    private static readonly Lazy<SciFactory> lazy = new(() => new SciFactory());

    public static SciFactory Instance => lazy.Value;

    private SciFactory()
    {
        IMeasurementMethodFactory.CheckFactory(this);
    }

    public MeasurementKind Kind { get; } = SciHelpers.SciKind;

    public string ShortName { get; } = SciHelpers.Shortname;

    public Type MeasurementMethodType { get; } = typeof(SciMethod);

    public IResultProvider CreateResultProviderType(ILogger logger)
    {
        return new SciResultProvider(logger);
    }

    public MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
    {
        // Only transformer test objects with the short-circuit impedance licence get a model.
        if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && SciHelpers.CheckLicense(validOptions))
        {
            return new SciMethodModel { TestCount = SciHelpers.CalculateTestCount(transformerMethodInfo) };
        }

        return null;
    }

    public List<Type> GetOpenApiKnownTypes()
    {
        List<Type> types = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace is not null && t.Namespace.EndsWith(".Dtos")).ToList();
        types.Add(typeof(SciMethodModel));
        return types;
    }

    public Common.Json.TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(SciTableData));

    public Common.Json.TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(SciSettingsUpdate));

    public Common.Json.TypeConverter<MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(SciMethodModel));

    public Common.Json.TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(SciResultsModel));
}
