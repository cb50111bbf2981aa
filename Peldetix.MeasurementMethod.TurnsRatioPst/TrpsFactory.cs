/*
 * Supplies the turns-ratio PST measurement method to the host. A single instance, created lazily,
 * reports the method's kind and short name. It creates result providers, and it creates new method
 * models for transformer test objects. It also maps the shared base types to the TRPS concrete
 * types for JSON and OpenAPI.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.TurnsRatioPst.DbModels;
using Peldetix.MeasurementMethod.TurnsRatioPst.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.TurnsRatioPst;

public class TrpsFactory : IMeasurementMethodFactory
    {
    //Singleton
    private static readonly Lazy<TrpsFactory> lazy =
        new(() => new TrpsFactory());

    public static TrpsFactory Instance => lazy.Value;

    private TrpsFactory()
        {
        // Runs the shared factory check on this instance as it is built; the returned value is
        // discarded.
        IMeasurementMethodFactory.CheckFactory(this);
        }

    public MeasurementKind Kind { get; } = TrpsHelpers.TurnsRatioPstKind;

    public string ShortName { get; } = TrpsHelpers.Shortname;

    public Type MeasurementMethodType { get; } = typeof(TrpsMethod);

    public IResultProvider CreateResultProviderType(ILogger logger)
        {
        return new TrpsResultProvider(logger);
        }

    public MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
        // Only transformer test objects get a method model, and any other info yields null;
        // TestCount is the tap-and-phase product from TrpsHelpers.
        if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo)
            {
            return new TrpsMethodModel
                {
                TestCount = TrpsHelpers.CalculateTestCount(transformerMethodInfo)
                };
            }

        return null;
        }

    public List<Type> GetOpenApiKnownTypes()
        {
        // Scans this assembly for visible, concrete types whose namespace ends in .Dtos;
        // TrpsMethodModel is appended after the scan so it is listed whatever the namespace filter
        // matches.
        List<Type> types = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace is not null && t.Namespace.EndsWith(".Dtos")).ToList();
        types.Add(typeof(TrpsMethodModel));
        return types;
        }

    /// <summary>
    /// Each converter is built with the concrete TRPS type that belongs to its base type.
    /// </summary>
    public Common.Json.TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(TrpsTableData));

    public Common.Json.TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(TrpsSettingsUpdate));

    public Common.Json.TypeConverter<MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(TrpsMethodModel));

    public Common.Json.TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(TrpsResultsModel));
    }
