/*
 * Supplies the turns-ratio measurement method to the host. A single instance, created lazily,
 * reports the method's kind and short name. It creates result providers, and it creates new method
 * models for transformer test objects. It also maps the shared base types to the TR concrete
 * types for JSON and OpenAPI.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.TurnsRatio;

public class TrFactory : IMeasurementMethodFactory
    {
    //Singleton
    private static readonly Lazy<TrFactory> lazy =
        new(() => new TrFactory());

    public static TrFactory Instance => lazy.Value;

    private TrFactory()
        {
        // Runs the shared factory check on this instance as it is built; the returned value is
        // discarded.
        IMeasurementMethodFactory.CheckFactory(this);
        }

    public MeasurementKind Kind { get; } = TrHelpers.TrRatioKind;

    public string ShortName { get; } = TrHelpers.Shortname;

    public Type MeasurementMethodType { get; } = typeof(TrMethod);

    public IResultProvider CreateResultProviderType(ILogger logger)
        {
        return new TrResultProvider(logger);
        }

    public MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
        // Only transformer test objects with the turns-ratio licence get a method model, and any
        // other info yields null; TestCount is the tap-and-phase product.
        if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && TrHelpers.CheckLicense(validOptions))
            {
            return new TrMethodModel
                {
                TestCount = TrpsHelpers.CalculateTestCount(transformerMethodInfo)
                };
            }

        return null;
        }

    public List<Type> GetOpenApiKnownTypes()
        {
        // Scans this assembly for visible, concrete types whose namespace ends in .Dtos;
        // TrMethodModel is appended after the scan so it is listed whatever the namespace filter
        // matches.
        List<Type> types = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace is not null && t.Namespace.EndsWith(".Dtos")).ToList();
        types.Add(typeof(TrMethodModel));
        return types;
        }

    /// <summary>
    /// Each converter is built with the concrete TR type that belongs to its base type.
    /// </summary>
    public Common.Json.TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(TrTableData));

    public Common.Json.TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(TrSettingsUpdate));

    public Common.Json.TypeConverter<MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(TrMethodModel));

    public Common.Json.TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(TrResultsModel));
    }
