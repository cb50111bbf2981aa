/*
 * Follows winding resistance runs through the HTTP routes and the master hub. The first test
 * enters the method, starts phase A, waits for StatusFlags to show the run starting and then
 * ending, exports the result as CSV to a stick folder and downloads it, checks both hold the
 * expected reading, then deletes the inspection's results and checks the reading is gone. The
 * second test runs WrInterval with a 2 s interval and 3 readings and checks their times count from
 * this run's start.
 */
using System.Net;
using System.Net.Http.Json;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistanceInterval.DbModels;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Dtos;
using Peldetix.WebUI.Server.Tests;
using Xunit;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// A winding resistance run as a client follows it: the master hub's status flags show the
/// measurement running and ended, the stored result is exported as CSV to the stick and
/// downloaded, and deleting the inspection's results removes it; interval readings timed from
/// their own run.
/// </summary>
[Collection("Instrument")]
public class WindingResistanceRouteTests(InstrumentServer server)
{
    [Fact]
    public async Task AMeasuredResultIsExportedToTheStickDownloadedAndDeleted()
    {
        var client = await server.LoginAsync();
        await using var hub = await server.ConnectMasterHubAsync(client);
        hub.Keep("StatusFlags");
        // The folder under UsbRoot is where the export to "./usb1" must land; the file is read
        // from it below.
        var stick = Directory.CreateDirectory(Path.Combine(server.UsbRoot, "usb1"));
        var selected = await server.EnterMethodAsync(client, LicensedKindsTests.Transformer(), MeasurementKind.WindingResistance);
        string downloaded;
        try
        {
            Assert.True(await (await client.PostAsJsonAsync("/api/v1/measurement/start", new { mode = "A" })).Content.ReadFromJsonAsync<bool>());
            await hub.WaitForAsync("StatusFlags", TimeSpan.FromSeconds(10), x => x.GetProperty("measurementRunning").GetBoolean());
            // Cleared after the running flag, so the next wait cannot match a not-running flag
            // sent before the start.
            hub.Received.Clear();
            await hub.WaitForAsync("StatusFlags", TimeSpan.FromSeconds(120), x => !x.GetProperty("measurementRunning").GetBoolean());

            await client.PostOkAsync("/api/v1/measurement/results/csv-export", new { path = "./usb1", name = "wr.csv", selectedMeasurement = selected });
            var download = await client.PostAsJsonAsync("/api/v1/measurement/results/csv-download", new { name = "wr.csv", selectedMeasurement = selected });
            Assert.Equal(HttpStatusCode.OK, download.StatusCode);
            downloaded = await download.Content.ReadAsStringAsync();
        }
        finally
        {
            // The method is left even when a step fails.
            await client.PostAsync("/api/v1/measurement/leave-method", null);
        }

        var exported = File.ReadAllText(Path.Combine(stick.FullName, "wr.csv"));
        // the stored H-side reading of phase A: one delta leg beside the two others in series, copper at the winding temperature
        var resistance = 2.0 / 3.0 * LicensedKindsTests.Conf("r_h", 0) * (235.0 + LicensedKindsTests.Conf("winding_temp", 0)) / (235.0 + LicensedKindsTests.Conf("r_reference_temp", 0));
        // Only the first five characters of the F4 text are compared; e.g. 2/3 · 0.3 · 255/310 =
        // 0.164516 gives "0.1645", and "0.164" is searched for.
        Assert.Contains(resistance.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)[..5], exported);
        // All lines after the first must match between the file on the stick and the download.
        Assert.Equal(exported.Split('\n').Skip(1), downloaded.Split('\n').Skip(1));

        var inspection = await client.GetAsync($"/api/v1/inspections/{Uri.EscapeDataString(selected.InspectionId)}").OkJsonAsync();
        // The results id is read from the stored method that the selection points at.
        var resultsId = inspection.GetProperty("testPlans")[selected.TestPlanIndex].GetProperty("measurements")[selected.MeasurementMethodIndex].Str("resultsId");
        await client.PostOkAsync("/api/v1/inspections/batch-delete-results", new { ids = new[] { resultsId } });
        var gone = await client.PostAsJsonAsync("/api/v1/measurement/results/csv-download", new { name = "wr.csv", selectedMeasurement = selected });
        // After the delete the download must no longer hold the reading; its status code is not
        // checked.
        Assert.DoesNotContain(resistance.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)[..5], await gone.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task IntervalReadingsAreTimedFromTheirOwnRun()
    {
        var client = await server.LoginAsync();
        var selected = await server.EnterMethodAsync(client, LicensedKindsTests.Transformer(), MeasurementKind.WrInterval);

        // Started before the run, so its elapsed time bounds the first reading's time.
        var run = System.Diagnostics.Stopwatch.StartNew();
        var csv = await new LicensedKindsTests(server).RunAsync(client, selected,
            new WriSettingsUpdateDto { Kind = MeasurementKind.WrInterval, Settings = new WriMethodSettings { MeasurementInterval = 2, MeasurementCount = 3 } },
            new StartMeasurementParameters { Mode = "A" });

        // the instrument's clock has run since earlier measurements; each reading counts from this run's start
        var times = LicensedKindsTests.Rows(csv, "RH [Ω]").Select(x => LicensedKindsTests.Value(x, "Time [s]")).ToList();
        // Three readings, as MeasurementCount asks.
        Assert.Equal(3, times.Count);
        // The first time must lie between 0 and the time this test has spent on the run.
        Assert.InRange(times[0], 0.0, run.Elapsed.TotalSeconds);
        // Consecutive readings must be 2 s apart within a tolerance of 1, i.e. between 1 and 3 s.
        Assert.All(times.Zip(times.Skip(1)), x => Assert.Equal(2.0, x.Second - x.First, 1.0));
    }
}
