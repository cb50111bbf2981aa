/*
 * Turns a user's selection of test object, inspection, test plan and method into measurement
 * setups, method instances and result providers. Async entry points load the stored documents by
 * id and then call the synchronous builders, which hand the work to the static MeasurementFactory
 * and MethodFactory. The LoadResultsAsync overloads chain together: selection, then
 * MeasurementInfo, then result provider, then results. At the end, results are either read from
 * the repository or created and saved on first use. Every save goes through
 * UpdateAndSaveDocumentAsync, so the timestamp and revision are kept up to date in one place.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.Measurement.Factory;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldetix.WebUI.Server.Services.Measurements
{
    public class MeasurementServerFactory : IMeasurementFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IRepositoryService _repositoryService;
        private readonly IAttachmentProvider _attachmentProvider;

        public MeasurementServerFactory(
            IServiceProvider serviceProvider,
            IRepositoryService repositoryService,
            IAttachmentProvider attachmentProvider)
        {
            _serviceProvider = serviceProvider;
            _repositoryService = repositoryService;
            _attachmentProvider = attachmentProvider;
        }

        /// <summary>
        /// Only forwards to MeasurementFactory.Initialize, so any set-up the static factory needs
        /// is started through this class.
        /// </summary>
        public static void Initialize()
        {
            MeasurementFactory.Initialize();
        }

        public async Task<MeasurementInfo> CreateMeasurementInfoAsync(SelectedMeasurement selectedMeasurement)
        {
            // Both documents must exist before anything is built; a missing one raises
            // ParameterException rather than passing null into the factory.
            var testObject = await _repositoryService
                .GetDocumentAsync<TestObjectModel>(selectedMeasurement.TestObjectId);
            if (testObject == null)
            {
                throw new ParameterException("Invalid test object id.");
            }
            var inspection = await _repositoryService
                .GetDocumentAsync<InspectionModel>(selectedMeasurement.InspectionId);
            if (inspection == null)
            {
                throw new ParameterException("Invalid inspection id.");
            }
            return CreateMeasurementInfo(
                testObject,
                inspection,
                selectedMeasurement.TestPlanIndex,
                selectedMeasurement.MeasurementMethodIndex);
        }

        public MeasurementInfo CreateMeasurementInfo(
            TestObjectModel testObject,
            InspectionModel inspection,
            int testPlanIndex,
            int measurementMethodIndex)
        {
            return MeasurementFactory.CreateMeasurementInfo(testObject, inspection, testPlanIndex, measurementMethodIndex);
        }

        /// <summary>
        /// The device is passed straight to the new method's Initialize; the method instance is not
        /// kept or reused here.
        /// </summary>
        public IMeasurementMethod CreateMeasurementMethod(
            MeasurementInfo measurementInfo,
            TestObjectState testObjectState,
            Device.Driver.DrabeDex.DeviceControl.DeviceControlDev device)
        {
            // The method kind picks the concrete type at run time, and ActivatorUtilities builds
            // it with its constructor arguments resolved from the DI container.
            var methodType = MethodFactory.GetMeasurementMethodType(measurementInfo.MeasurementMethod.Kind);
            // The cast needs every type returned for a kind to derive from TestObjectMethodBase;
            // any other type throws InvalidCastException here.
            var result = (TestObjectMethodBase)ActivatorUtilities.CreateInstance(_serviceProvider, methodType);
            result.Initialize(measurementInfo, testObjectState, device);
            return result;
        }

        public IResultProvider GetResultProvider(MeasurementInfo measurementInfo, ILogger logger)
        {
            // The provider is bound to this factory's attachment provider, which LoadResultsAsync
            // later uses when it saves new attachments.
            var result = MethodFactory.CreateResultProviderType(measurementInfo.MeasurementMethod.Kind, logger);
            result.Initialize(measurementInfo, _attachmentProvider);
            return result;
        }

        public async Task<IResultProvider> LoadResultsAsync(SelectedMeasurement selectedMeasurement, ILogger logger)
        {
            var measurementInfo = await CreateMeasurementInfoAsync(selectedMeasurement)
                .ConfigureAwait(false);
            return await LoadResultsAsync(measurementInfo, logger).ConfigureAwait(false);
        }

        public async Task<IResultProvider> LoadResultsAsync(MeasurementInfo measurementInfo, ILogger logger)
        {
            var result = GetResultProvider(measurementInfo, logger);
            await LoadResultsAsync(result).ConfigureAwait(false);
            return result;
        }

        public async Task LoadResultsAsync(IResultProvider resultProvider)
        {
            // Providers that don't use a result document are returned with nothing loaded and
            // SetResults is never called on them.
            if (!resultProvider.UseMeasurementResultDocument)
            {
                return;
            }
            MeasurementResultBase? results = null;
            var measurementMethod = resultProvider.MeasurementInfo.MeasurementMethod;
            // An empty ResultsId means no results were ever stored, so the repository is not
            // queried.
            if (!string.IsNullOrEmpty(measurementMethod.ResultsId))
            {
                results = await _repositoryService
                    .GetDocumentAsync<MeasurementResultBase>(measurementMethod.ResultsId)
                    .ConfigureAwait(false);
            }
            // Reached both when there was no ResultsId and when the id pointed to no document; in
            // either case fresh results are created and saved.
            if (results == null)
            {
                results = resultProvider.CreateNewResults();
                var saveTasks = new List<Task>();
                if (resultProvider.UseAttachmentDocument)
                {
                    var attachments = resultProvider.CreateNewAttachments();
                    // Attachments are created and saved only when the provider uses an attachment
                    // document, and they are saved alongside the results.
                    saveTasks.Add(_attachmentProvider.SaveAttachmentsAsync(attachments));
                }
                saveTasks.Add(UpdateAndSaveDocumentAsync(results));
                // The inspection is saved together with the new results.
                saveTasks.Add(UpdateAndSaveDocumentAsync(resultProvider.MeasurementInfo.Inspection));
                // The saves run at the same time; if any of them fails, the exception surfaces
                // here and SetResults is not reached.
                await Task.WhenAll(saveTasks).ConfigureAwait(false);
            }
            resultProvider.SetResults(results);
        }

        public async Task<string> UpdateAndSaveDocumentAsync(DocumentBase document)
        {
            // DateTimeOffset.Now keeps the local time with its offset.
            document.ModifiedAt = DateTimeOffset.Now;
            var result = await _repositoryService
                .PutDocumentAsync(document).ConfigureAwait(false);
            // The revision returned by the put is written back, so the in-memory document matches
            // the stored revision for later saves.
            document.Revision = result;
            return result;
        }
    }
}
