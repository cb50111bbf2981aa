/*
 * Exposes the dynamic resistance measurement plug-in through a lazily created singleton that the
 * host reaches via Instance. Its properties tell the host which kind, short name and DRM-specific
 * DTO and database model types belong to this method. CreateNewMethod builds a fresh method model
 * only when the test object, the licences and the tap count allow it. GetOpenApiKnownTypes
 * supplies the types the API schema must know.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;
using Peldetix.TestObject;
using DbModel = Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels.DrmMethodModel;
using DbResultModel = Peldetix.MeasurementMethod.DynamicResistanceMeasurement.DbModels.DrmResultsModel;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement;

public class DrmFactory : IMeasurementMethodFactory
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the one instance thread-safely on first access to
    /// Instance, and the private constructor prevents any other instance.
    /// </summary>
    private static readonly Lazy<DrmFactory> lazy = new Lazy<DrmFactory>(() => new DrmFactory());

    public static DrmFactory Instance => lazy.Value;

    public MeasurementKind Kind { get; } = DrmHelpers.DynamicResistanceMeasurementKind;

    public string ShortName { get; } = DrmHelpers.Shortname;

    public Type MeasurementMethodType { get; } = typeof(DrmMethod);

    public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(DrmTableDataDto));

    public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(DrmSettingsUpdateDto));

    public TypeConverter<MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(DbModel));

    public TypeConverter<Peldetix.MeasurementMethod.DbModels.MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(DbResultModel));

    private DrmFactory()
    {
        // The property initializers have already run at this point, so the check sees a fully
        // set-up factory.
        IMeasurementMethodFactory.CheckFactory(this);
    }

    public IResultProvider CreateResultProviderType(ILogger logger)
    {
        return new DrmResultProvider(logger);
    }

    public MeasurementMethodBase? CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
    {
        // Returns null unless all three hold: the object is a transformer, both licence options
        // are present, and the H side has at least two taps.
        if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo &&
            DrmHelpers.CheckLicense(validOptions) &&
            transformerMethodInfo.HSideTapCount > 1)
        {
            // Always true on this path because of the guard, so the test count comes from the
            // H-side taps and the X-side tap changer is switched off.
            bool useHSide = transformerMethodInfo.HSideTapCount > 1;

            return new DbModel
            {
                TestCount = DrmHelpers.CalculateTestCount(transformerMethodInfo, useHSide),
                Settings =
                {
                    UseXSideTapChanger = !useHSide,
                },
            };
        }

        return null;
    }

    /// <summary>
    /// Gets the visible, non-abstract types of this assembly in namespaces ending with ".Dtos", plus the DB method model.
    /// </summary>
    public List<Type> GetOpenApiKnownTypes()
    {
        var types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.IsVisible && !t.IsAbstract && t.Namespace is not null
                        && t.Namespace.EndsWith(value: ".Dtos"))
            .ToList();

        // Include DB model
        types.Add(typeof(DbModel));

        return types;
    }
}
