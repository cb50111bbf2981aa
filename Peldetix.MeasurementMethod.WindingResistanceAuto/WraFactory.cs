/*
 * Registers the auto-transformer winding resistance test with the host: kind, short name, method
 * type, the four JSON type converters, result providers and new licence-checked method models.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceAuto.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceAuto.Dtos;
using Peldetix.TestObject;
using Peldetix.TestObject.AutoTransformer;

namespace Peldetix.MeasurementMethod.WindingResistanceAuto
{
    /// <summary>
    /// The single shared instance is created on first access through Lazy, which is thread-safe by
    /// default. The private constructor prevents any other instance.
    /// </summary>
    public class WraFactory : IMeasurementMethodFactory
    {
        private static readonly Lazy<WraFactory> lazy = new(() => new WraFactory());
        public static WraFactory Instance => lazy.Value;

        public MeasurementKind Kind { get; } = WraHelpers.WraKind;
        public string ShortName { get; } = WraHelpers.Shortname;
        public Type MeasurementMethodType { get; } = typeof(WraMethod);
        /// <summary>
        /// Each converter ties a base type to this method's concrete type: table data, settings
        /// update, stored method model and stored results.
        /// </summary>
        public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(WraTableData));
        public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(WraSettingsUpdateDto));
        public TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(WraMethodModel));
        public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(WraResultsModel));

        /// <summary>
        /// Property initializers run before the constructor body, so the interface's consistency
        /// check sees every value above already set.
        /// </summary>
        private WraFactory()
        {
            ((IMeasurementMethodFactory)this).CheckFactory();
        }

        public IResultProvider CreateResultProviderType(ILogger logger) => new WraResultProvider(logger);

        /// <summary>
        /// Only an auto-transformer test object gets the method.
        /// </summary>
        public Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
            // A method model is created only when there is an auto-transformer test object and the
            // firmware licence option is present. In every other case null is returned.
            if (testObjectMethodInfo is AutoTransformerMethodInfo transformerMethodInfo && WraHelpers.CheckLicense(validOptions))
            {
                // TestCount is the tap count of the chosen tap changer side times the available
                // phases. For example, 17 taps and 3 phases give 51.
                return new WraMethodModel { TestCount = WraHelpers.CalculateTestCount(transformerMethodInfo) };
            }

            return null!;
        }

        public List<Type> GetOpenApiKnownTypes()
        {
            // Collects every publicly visible, non-abstract type of this assembly whose namespace
            // ends in .Dtos. The method model is then added explicitly.
            var knownTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
            knownTypes.Add(typeof(WraMethodModel));
            return knownTypes;
        }
    }
}
