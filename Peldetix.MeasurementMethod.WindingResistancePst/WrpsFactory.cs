/*
 * Registers the phase-shifting transformer winding resistance test with the host: kind, short
 * name, method type, the four JSON type converters, result providers and new licence-checked
 * method models.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistancePst.DbModels;
using Peldetix.MeasurementMethod.WindingResistancePst.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistancePst
{
    /// <summary>
    /// Single instance created lazily on first access to Instance; the private constructor runs the
    /// contract's CheckFactory once at that point.
    /// </summary>
    public class WrpsFactory : IMeasurementMethodFactory
    {
        private static readonly Lazy<WrpsFactory> lazy = new(() => new WrpsFactory());
        public static WrpsFactory Instance => lazy.Value;

        public MeasurementKind Kind { get; } = WrpsHelpers.WrpsKind;
        public string ShortName { get; } = WrpsHelpers.Shortname;
        public Type MeasurementMethodType { get; } = typeof(WrpsMethod);
        /// <summary>
        /// The four converters map the base types TableData, MeasurementSettingsUpdate,
        /// MeasurementMethodBase and MeasurementResultBase to this test's concrete classes.
        /// </summary>
        public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(WrpsTableData));
        public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(WrpsSettingsUpdateDto));
        public TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(WrpsMethodModel));
        public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(WrpsResultsModel));

        private WrpsFactory()
        {
            ((IMeasurementMethodFactory)this).CheckFactory();
        }

        public IResultProvider CreateResultProviderType(ILogger logger) => new WrpsResultProvider(logger);

        /// <summary>
        /// Returns a new model with its planned test count only when the method info describes a
        /// transformer and the licence options include Firmware; in every other case the caller
        /// gets null.
        /// </summary>
        public Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
            if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && WrpsHelpers.CheckLicense(validOptions))
            {
                return new WrpsMethodModel { TestCount = WrpsHelpers.CalculateTestCount(transformerMethodInfo) };
            }

            return null!;
        }

        public List<Type> GetOpenApiKnownTypes()
        {
            // Collects the public, non-abstract types of this assembly whose namespace ends in
            // .Dtos, such as WrpsTableData and WrpsSettingsUpdateDto, then adds the method model,
            // which lives in DbModels.
            var knownTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
            knownTypes.Add(typeof(WrpsMethodModel));
            return knownTypes;
        }
    }
}
