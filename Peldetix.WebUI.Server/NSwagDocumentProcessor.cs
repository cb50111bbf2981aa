/*
 * Adds schemas to the generated OpenAPI document for every public type in this assembly's WebAPI
 * models namespace and for the types listed by the measurement factory. These types then appear in
 * the document even when no operation references them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NSwag.Generation.Processors;
using NSwag.Generation.Processors.Contexts;
using Peldetix.Measurement;
using Peldetix.Measurement.Factory;

namespace Peldetix.WebUI.Server
{
    public class NSwagDocumentProcessor : IDocumentProcessor
    {
        public void Process(DocumentProcessorContext context)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var types = assembly.GetTypes();
            var typesToRegisterInPrefix = types.Where(
                t => t.IsVisible && t.Namespace == "Peldetix.WebUI.Server.WebAPI.Models").ToList();

            var knownOpenApiTypes = new List<Type>(typesToRegisterInPrefix);
            knownOpenApiTypes.AddRange(MeasurementFactory.GetOpenApiKnownTypes());

            foreach (var type in knownOpenApiTypes)
            {
                // Skips types that already have a schema, so a type found in both lists is
                // generated only once.
                if (!context.SchemaResolver.HasSchema(type, false))
                {
                    context.SchemaGenerator.Generate(type, context.SchemaResolver);
                }
            }
        }
    }
}
