/*
 * Registers the magnetic balance method with the host. It is a lazily created singleton that
 * supplies the method's kind, short name and runtime type. Its converters map the host's base
 * table, settings, method and result types to the MB types. `CreateNewMethod` builds a fresh
 * method model only for three-phase transformers when the license check passes.
 * `GetOpenApiKnownTypes` lists the assembly's DTO types for API schema generation.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using Microsoft.Extensions.Logging;

    using Peldetix.Common;
    using Peldetix.Common.Json;
    using Peldetix.Measurement.DbModels;
    using Peldetix.MeasurementMethod.Contracts;
    using Peldetix.MeasurementMethod.DbModels;
    using Peldetix.MeasurementMethod.Dtos;
    using Peldetix.MeasurementMethod.MagneticBalance.DbModels;
    using Peldetix.MeasurementMethod.MagneticBalance.Dtos;
    using Peldetix.TestObject;

    public class MbFactory : IMeasurementMethodFactory
    {
        /// <summary>
        /// `Lazy&lt;T&gt;` defers construction until `Instance` is first read and builds exactly
        /// one instance even if several threads read it at once.
        /// </summary>
        private static readonly Lazy<MbFactory> lazy = new (() => new MbFactory());

        private MbFactory()
        {
            // Runs the shared factory validation on every construction; with the singleton this
            // happens once.
            IMeasurementMethodFactory.CheckFactory(this);
        }

        public static MbFactory Instance => lazy.Value;

        public MeasurementKind Kind { get; } = MeasurementKind.MB;

        public string ShortName { get; } = MbHelpers.Shortname;

        public Type MeasurementMethodType { get; } = typeof(MbMethod);

        public TypeConverter<TableData> TableDataTypeConverter { get; } = new (typeof(MbTableData));

        public TypeConverter<MeasurementSettingsUpdate> SettingsUpdateTypeConverter { get; } = new (typeof(MbSettingsUpdateDto));

        public TypeConverter<MeasurementMethodBase> DbMethodModelTypeConverter { get; } = new (typeof(MbMethodModel));

        public TypeConverter<MeasurementResultBase> DbResultModelTypeConverter { get; } = new (typeof(MbResultsModel));

        public IResultProvider CreateResultProviderType(ILogger logger)
        {
            return new MbResultProvider(logger);
        }

        public MeasurementMethodBase CreateNewMethod(TestObjectMethodInfo testObjectMethodInfo, ICollection<LicenseOption> validOptions)
        {
            // Any other method info, any phase count other than 3, or a failed license check
            // yields null instead of a model.
            if (testObjectMethodInfo is TransformerMethodInfo tm
                && tm.PhaseCount == 3
                && MbHelpers.CheckLicense(validOptions))
            {
                return new MbMethodModel
                       {
                           TestCount = MbHelpers.CalculateTestCount(tm)
                       };
            }

            return null;
        }

        public List<Type> GetOpenApiKnownTypes()
        {
            // Collects every public, non-abstract type whose namespace ends in ".Dtos", so new
            // DTOs are picked up without editing this list.
            List<Type> result =  Assembly
                                .GetExecutingAssembly()
                                .GetTypes()
                                .Where(t => t.IsVisible && !t.IsAbstract && t.Namespace is { } ns && ns.EndsWith(".Dtos"))
                                .ToList();

            // `MbMethodModel` sits in the DbModels namespace, so the filter above misses it and it
            // is added explicitly.
            result.Add(typeof(MbMethodModel));

            return result;
        }
    }
}
