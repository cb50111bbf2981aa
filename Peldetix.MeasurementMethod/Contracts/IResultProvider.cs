/*
 * The results of one stored measurement method: creating, loading and clearing the result
 * document, views for the client, CSV export, thermal print and report data.
 * ResultProviderBase implements it.
 */
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Contracts;

public interface IResultProvider
{
    MeasurementInfo MeasurementInfo { get; }

    bool UseMeasurementResultDocument { get; }

    bool UseAttachmentDocument { get; }

    void Initialize(MeasurementInfo measurementInfo);

    void Initialize(MeasurementInfo measurementInfo, IAttachmentProvider attachmentProvider);

    MeasurementResultBase CreateNewResults();

    AttachmentsDocument CreateNewAttachments();

    void SetResults(MeasurementResultBase resultsBase);

    void ClearResults();

    ResultViews GetResults();

    void CreateCsv(Stream stream, string csvSeparator);

    void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters);

    MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos);
}
