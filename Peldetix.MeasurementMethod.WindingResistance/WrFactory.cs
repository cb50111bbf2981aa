/*
 * Registers the winding resistance test with the host: kind, short name, method type, the four
 * JSON type converters, result providers and new licence-checked method models.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.WindingResistance
{
    /// <summary>
    /// A single lazily created instance provides the winding resistance registration. The private
    /// constructor runs the factory check once, when Instance is first read.
    /// </summary>
    public class WrFactory : IMeasurementMethodFactory
    {
        /// <summary>
        /// Lazy uses thread-safe creation by default, so concurrent first reads still construct
        /// only one factory.
        /// </summary>
        private static readonly Lazy<WrFactory> lazy = new(() => new WrFactory());
        public static WrFactory Instance => lazy.Value;

        public MeasurementKind Kind { get; } = WrHelpers.WindingResistanceKind;
        public string ShortName { get; } = WrHelpers.Shortname;
        public Type MeasurementMethodType { get; } = typeof(WrMethod);
        /// <summary>
        /// These converters map the abstract stored and transferred base types onto this test's
        /// concrete types, with the V3 model used for stored results.
        /// </summary>
        public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(WrTableData));
        public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(WrSettingsUpdateDto));
        public TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(WrMethodModel));
        public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(WrResultsModelV3));

        private WrFactory()
        {
            ((IMeasurementMethodFactory)this).CheckFactory();
        }

        public IResultProvider CreateResultProviderType(ILogger logger) => new WrResultProvider(logger);

        public Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
            // A method is created only for transformer test objects whose licence options include
            // the firmware option. In every other case the caller receives null.
            if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && WrHelpers.CheckLicense(validOptions))
            {
                // The planned test count is (H taps + X taps) × phases; for example, 17 and 1 taps
                // with 3 phases give 54.
                return new WrMethodModel { TestCount = WrHelpers.CalculateTestCount(transformerMethodInfo) };
            }

            return null!;
        }

        public List<Type> GetOpenApiKnownTypes()
        {
            // Every public, non-abstract type of this assembly in a namespace ending in .Dtos is
            // exposed. The stored method model lies outside those namespaces and is added
            // separately.
            var knownTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
            knownTypes.Add(typeof(WrMethodModel));
            return knownTypes;
        }
    }
}
