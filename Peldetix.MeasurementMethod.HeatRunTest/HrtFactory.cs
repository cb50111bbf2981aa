/*
 * Registers the heat run test as a measurement method. A lazily created singleton exposes the
 * method's kind and short name, plus the type converters that map the shared base models and DTOs
 * to the heat-run types. It also creates result providers and new, license-checked method models
 * with defaults taken from the transformer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Peldetix.Common.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.HeatRunTest.DbModels;
using Peldetix.MeasurementMethod.HeatRunTest.Dtos;
using Peldetix.TestObject;

namespace Peldetix.MeasurementMethod.HeatRunTest
{
    public class HrtFactory : IMeasurementMethodFactory
    {
        /// <summary>
        /// Lazy creates one shared instance on first access; the private constructor routes all use
        /// through Instance.
        /// </summary>
        private static readonly Lazy<HrtFactory> lazy = new(() => new HrtFactory());
        public static HrtFactory Instance => lazy.Value;

        public MeasurementKind Kind { get; } = MeasurementKind.HeatRunTest;

        public string ShortName { get; } = HrtHelpers.Shortname;

        public Type MeasurementMethodType { get; } = typeof(HrtMethod);

        public TypeConverter<TableData> TableDataTypeConverter { get; } = new(typeof(HrtTableData));

        public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new(typeof(HrtSettingsUpdateDto));

        public TypeConverter<Peldetix.Measurement.DbModels.MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new(typeof(HrtMethodModel));

        public TypeConverter<Peldetix.MeasurementMethod.DbModels.MeasurementResultBase> DbResultModelTypeConverter { get; } = new(typeof(HrtResultsModel));

        private HrtFactory()
        {
            // CheckFactory runs once, when Instance is first read.
            IMeasurementMethodFactory.CheckFactory(this);
        }

        public IResultProvider CreateResultProviderType(ILogger logger)
        {
            return new HrtResultProvider(logger);
        }

        public Peldetix.Measurement.DbModels.MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
            // A model is built only for transformer objects when both heat-run license options are
            // present; anything else returns null.
            if (testObjectMethodInfo is TransformerMethodInfo transformerMethodInfo && HrtHelpers.CheckLicense(validOptions))
            {
                var allowedConnections = ConnectionHelpers.GetAllowedConnections(transformerMethodInfo.ConnectionAlternatives);
                // Prefers the first allowed connection that supplies both sides and otherwise takes the
                // first allowed connection; the first H-side power supply of that choice is used.
                var firstPowerSupplyMode = allowedConnections.FirstOrDefault(x => x.PowerSupplyMode == PowerSupplyMode.Both, allowedConnections.First());
                return new HrtMethodModel()
                {
                    TestCount = HrtHelpers.CalculateTestCount(new HrtMethodModel().Settings),
                    Settings =
                    {
                        Connection = new Connection(firstPowerSupplyMode.PowerSupplyMode, firstPowerSupplyMode.ConnectionEnum, firstPowerSupplyMode.PowerSupplyInfo.HSidePowerSupplies[0]),
                        Phase = transformerMethodInfo.IsSinglePhase ? "A" : "B",
                        AnalysisSettings = { ReferenceTemperature = transformerMethodInfo.Transformer.ReferenceTemperature },
                    }
                };
            }

            return null;
        }

        public List<Type> GetOpenApiKnownTypes()
        {
            // Collects by reflection every public, non-abstract type of this assembly in a
            // namespace ending in .Dtos, then adds HrtMethodModel explicitly.
            var list = typeof(HrtFactory).Assembly.GetTypes().Where(t => t.IsVisible && !t.IsAbstract && t.Namespace != null && t.Namespace.EndsWith(".Dtos")).ToList();
            list.Add(typeof(HrtMethodModel));
            return list;
        }
    }
}
