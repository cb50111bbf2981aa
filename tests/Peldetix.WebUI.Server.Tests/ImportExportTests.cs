/*
 * Exports a test object and its inspection to a JSON file in a stick folder, deletes the object
 * from the database, imports the file back and checks the counts. An edited copy with a raised
 * version number must then be refused. A second test downloads a PDF report and reads its words
 * with PdfPig. The stick lives in the factory's own folder, which serves as the USB root when none
 * is given.
 */
using System.Net;
using System.Text.Json.Nodes;
using UglyToad.PdfPig;

namespace Peldetix.WebUI.Server.Tests;

/// <summary>
/// Test objects leave the server as a JSON file on the USB stick and come back from it; the PDF
/// report of an inspection is downloaded. The USB root is the test's folder with one stick.
/// </summary>
public sealed class ImportExportTests : IDisposable
{
    private readonly ServerFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task TestObjectsAreExportedToTheStickAndImportedBackAndANewerFileIsRefused()
    {
        var client = await _factory.LoginAsync();
        // usb1 is the stick; later paths such as usb1/export.json are relative to the USB root.
        Directory.CreateDirectory(Path.Combine(_factory.Folder, "usb1"));
        var testObject = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer);
        var inspection = await client.PostOkAsync($"/api/v1/test-objects/{testObject.Id()}/add-inspection", """{ "name": "Commissioning", "testPlans": [] }""");
        // The inspection's id is written into the object's inspectionIds before the export, and
        // the exported file is then expected to hold the inspection's name.
        await client.PutAsync("/api/v1/test-objects", testObject.Edited(x => x["inspectionIds"] = new JsonArray(inspection.Id()))).OkJsonAsync();

        var form = new MultipartFormDataContent { { new StringContent("usb1"), "path" }, { new StringContent("export.json"), "name" }, { new StringContent(testObject.Id()), "testObjectIds" } };
        var file = await client.PostAsync("/api/v1/import-export/export-test-objects", form).OkJsonAsync();
        Assert.Equal("export.json", file.Str("name"));
        var exported = await File.ReadAllTextAsync(Path.Combine(_factory.Folder, "usb1", "export.json"));
        Assert.Contains("\"T-Jobs\"", exported);
        Assert.Contains("\"Commissioning\"", exported);

        // Deleting first means the import counts both the object and its inspection as new, which
        // gives the expected (true, 1, 1).
        await client.DeleteAsync($"/api/v1/test-objects/{testObject.Id()}").OkJsonAsync();
        var summary = await client.PostAsync("/api/v1/import-export/import-test-objects", new MultipartFormDataContent { { new StringContent("usb1/export.json"), "fileName" } }).OkJsonAsync();
        Assert.Equal((true, 1, 1), (summary.GetProperty("success").GetBoolean(), summary.GetProperty("newTestObjects").GetInt32(), summary.GetProperty("newInspections").GetInt32()));
        Assert.Equal("T-Jobs", (await client.GetAsync($"/api/v1/test-objects/{testObject.Id()}").OkJsonAsync()).Str("name"));
        Assert.Equal("Commissioning", (await client.GetAsync($"/api/v1/inspections/{inspection.Id()}").OkJsonAsync()).Str("name"));

        // The regex replaces only the first "version": 1 in the text with "version": 2 and leaves
        // any later match alone. The server must answer 400 with a message that mentions a newer
        // version.
        await File.WriteAllTextAsync(Path.Combine(_factory.Folder, "usb1", "newer.json"), new System.Text.RegularExpressions.Regex("\"version\": 1").Replace(exported, "\"version\": 2", 1));
        var refused = await client.PostAsync("/api/v1/import-export/import-test-objects", new MultipartFormDataContent { { new StringContent("usb1/newer.json"), "fileName" } });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("newer version", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PdfReportHoldsTheTestObjectsAndTheInspectionsData()
    {
        var client = await _factory.LoginAsync();
        var testObject = await client.PostOkAsync("/api/v1/test-objects", Client.Transformer);
        var inspection = await client.PostOkAsync($"/api/v1/test-objects/{testObject.Id()}/add-inspection", """{ "name": "Commissioning", "weather": "Sunny", "testPlans": [] }""");

        // In the $$ raw string, {{...}} marks interpolation, so the single braces of the JSON stay
        // literal.
        var response = await client.PostAsync("/api/v1/import-export/download-pdf-report", Client.Json($$"""
            { "name": "report.pdf", "printingParameters": { "nameplateParameters": { "testObjectId": "{{testObject.Id()}}" },
              "inspectionParameters": { "inspectionId": "{{inspection.Id()}}" }, "measurements": [] } }
            """));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        using var pdf = PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        // Words from every page are pooled, so each expected value only has to appear once, as one
        // whole word, somewhere in the report.
        var words = pdf.GetPages().SelectMany(x => x.GetWords()).Select(x => x.Text).ToList();
        Assert.Contains("T-Jobs", words);
        Assert.Contains("SN-4711", words);
        Assert.Contains("Commissioning", words);
        Assert.Contains("Sunny", words);
    }
}
