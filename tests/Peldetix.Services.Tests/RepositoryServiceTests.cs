/*
 * Runs RepositoryService and AttachmentProvider against a real CouchDB database that the class
 * fixture creates for this class and deletes afterwards, so all tests here share one database.
 * Most reads go through a fresh service from CreateService, so they see what the server holds
 * rather than what the writing service cached. The tests cover a document's write, read, update,
 * conflict and delete, Mango queries with and without a limit, a case-insensitive search, and a
 * gzip-stored attachment with its revisions.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Peldetix.Common.Json;
using Peldetix.Service.Models;
using Peldetix.Service.Repository;
using Peldetix.Service.Repository.CouchDb;
using Peldetix.Service.Repository.Helpers;
using Peldetix.TestObject.AutoTransformer.DbModels;
using Peldetix.TestObject.DbModels;
using Peldetix.TestObject.JsonConverters;
using Xunit;

namespace Peldetix.Services.Tests;

public class RepositoryServiceTests : IClassFixture<CouchDbFixture>
{
    private readonly CouchDbFixture _couchDb;

    /// <summary>
    /// Registers the auto transformer type for its kind, so templates holding one are read back as
    /// AutoTransformerModel.
    /// </summary>
    static RepositoryServiceTests()
    {
        JsonTestObjectModelConverter.DerivedTestObjectDictionary = new()
        {
            [TestObjectKind.AutoTransformer] = new TypeConverter<TestObjectModel>(typeof(AutoTransformerModel))
        };
    }

    public RepositoryServiceTests(CouchDbFixture couchDb)
    {
        _couchDb = couchDb;
    }

    /// <summary>
    /// Builds a template holding an auto transformer whose single tap has an unknown voltage; the
    /// document ID is made from the timestamp.
    /// </summary>
    private static TemplateModel CreateTemplate(string name, DateTimeOffset timestamp)
    {
        var testObject = new AutoTransformerModel
        {
            Name = "Auto " + name,
            // A tap whose voltage is not known is stored as NaN.
            Windings = [new TransformerWinding { Taps = [new TransformerTap(TransformerTap.Unknown)] }]
        };
        var template = new TemplateModel { Name = name, TestObject = testObject };
        template.InitializeDocumentBaseFields(RepositoryHelpers.CreateTemplateDocumentId(timestamp), timestamp);
        return template;
    }

    [Fact]
    public async Task DocumentIsSavedReadUpdatedAndDeleted()
    {
        var repository = _couchDb.CreateService();
        // CheckDatabaseAsync is expected to find the database the fixture created in
        // InitializeAsync.
        Assert.True(await repository.CheckDatabaseAsync());

        var template = CreateTemplate("First", DateTimeOffset.Now);
        var firstRevision = await repository.PutDocumentAsync(template);
        Assert.NotNull(firstRevision);

        var readBack = await _couchDb.CreateService().GetDocumentAsync<TemplateModel>(template.Id);
        Assert.Equal("First", readBack.Name);
        // The revision returned by the write is the one stored with the document.
        Assert.Equal(firstRevision, readBack.Revision);
        var readTestObject = Assert.IsType<AutoTransformerModel>(readBack.TestObject);
        Assert.Equal("Auto First", readTestObject.Name);
        // JSON has no number form for NaN, yet the tap voltage comes back as NaN after the round
        // trip.
        Assert.True(double.IsNaN(readTestObject.Windings[0].Taps[0].RatedVoltage!.Value));

        readBack.Name = "Renamed";
        var secondRevision = await repository.PutDocumentAsync(readBack);
        // Each successful write gives a new revision.
        Assert.NotEqual(firstRevision, secondRevision);

        // A copy that still holds the first revision conflicts; the service then takes the
        // current revision from the server and writes again.
        template.Name = "Written from a stale copy";
        // template still holds firstRevision, which the update to secondRevision made stale.
        var thirdRevision = await repository.PutDocumentAsync(template);
        Assert.NotNull(thirdRevision);
        Assert.NotEqual(secondRevision, thirdRevision);
        Assert.Equal("Written from a stale copy",
            (await _couchDb.CreateService().GetDocumentAsync<TemplateModel>(template.Id)).Name);

        Assert.True(await repository.DeleteDocumentAsync(template.Id));

        var afterDelete = _couchDb.CreateService();
        // With true as the second argument a missing document gives null; without it a
        // DocumentNotFoundException is thrown.
        Assert.Null(await afterDelete.GetDocumentAsync<TemplateModel>(template.Id, true));
        await Assert.ThrowsAsync<DocumentNotFoundException>(() => afterDelete.GetDocumentAsync<TemplateModel>(template.Id));
        // The bulk read leaves out a deleted document instead of returning its last content.
        Assert.Empty(await afterDelete.GetDocumentsAsync<TemplateModel>(new[] { template.Id }));
        // Deleting a second time reports false rather than throwing.
        Assert.False(await afterDelete.DeleteDocumentAsync(template.Id));
    }

    [Fact]
    public async Task MangoFindReturnsEveryMatchOrOnePage()
    {
        var repository = _couchDb.CreateService();
        // More documents than the 25 that CouchDB returns when a query names no limit.
        var documents = Enumerable.Range(0, 30)
            .Select(i => new CouchDbEntry($"find_{i:D2}", null, null))
            .Concat(new[] { new CouchDbEntry("other_1", null, null) })
            .ToList();
        var answers = await repository.BulkEditAsync(documents);
        // The test expects each of the 31 answers of the one bulk request to report Ok.
        Assert.Equal(31, answers.Count(x => x.Ok == true));

        // The regex matches the thirty find_ IDs and not other_1; only _id and _rev are asked for.
        MangoQuery CreateQuery() => new MangoQuery()
            .AddSelector(selector => selector.AddInstruction(new MangoQueryOperatorValuePair("_id", "^find_\\d+$", "$regex")))
            .SetFields(new[] { "_id", "_rev" });

        var all = await repository.FindDocumentsAsync<CouchDbEntry>(CreateQuery().ToString());
        Assert.Equal(30, all.Length);

        var page = await repository.FindDocumentsAsync<CouchDbEntry>(CreateQuery().SetPagination(2, 12).ToString());
        // Six fits page index 2 of twelve-document pages counted from zero: 24 of the 30 matches
        // are skipped and 6 remain.
        Assert.Equal(6, page.Length);
        Assert.All(page, x => Assert.StartsWith("find_", x.Id));
    }

    [Fact]
    public async Task MangoSearchIgnoresCaseInAnyField()
    {
        var repository = _couchDb.CreateService();
        var timestamp = DateTimeOffset.Now.AddDays(-1);
        // Each template gets its own timestamp, one millisecond after the last, for the ID made
        // from it.
        var templates = new[] { "North Yard T1", "south yard t2", "Depot" }
            .Select((name, i) => CreateTemplate(name, timestamp.AddMilliseconds(i)))
            .ToList();
        foreach (var template in templates)
            await repository.PutDocumentAsync(template);

        // The _id regex keeps the search to template documents; the OR looks for YARD in name or
        // testObject.configuration, and since CreateTemplate sets no configuration, the hits come
        // from the names.
        var query = new MangoQuery()
            .AddSelector(selector => selector
                .AddInstruction(new MangoQueryOperatorValuePair("_id", @"^template_\d+$", "$regex"))
                .AddOr(or => or
                    .AddInstruction(new MangoQueryOperatorValuePair("name", MangoQuery.EscapeRegex("YARD"), "$regex-dummy"))
                    .AddInstruction(new MangoQueryOperatorValuePair("testObject.configuration", MangoQuery.EscapeRegex("YARD"), "$regex-dummy"))))
            .SetFields(new[] { "_id", "name" });

        var found = await repository.FindDocumentsAsync<CouchDbDocument>(query.ToString());

        // Depot contains no yard in any case and is left out; Order makes the check independent of
        // the order the server returns.
        Assert.Equal(new[] { "North Yard T1", "south yard t2" },
            found.Select(x => x.Fields["name"].GetString()).Order().ToArray());
    }

    [Fact]
    public async Task AttachmentIsStoredCompressedAndReadBack()
    {
        var repository = _couchDb.CreateService();
        var attachmentProvider = new AttachmentProvider(NullLogger<AttachmentProvider>.Instance, repository);
        var attachmentsId = $"testobject_1.inspection_2.results_WR_{Guid.NewGuid()}.attachments";
        // 500 values, from 0 to 124.75 in steps of 0.25.
        var values = Enumerable.Range(0, 500).Select(i => i * 0.25).ToArray();

        // The attachments document is saved first; each save returns the revision that the next
        // write must hand in.
        var revision = await attachmentProvider.SaveAttachmentsAsync(new AttachmentsDocument { Id = attachmentsId });
        revision = await attachmentProvider.SaveAttachmentAsync(attachmentsId, "samples", revision, values);
        Assert.NotNull(revision);

        // A write with a stale revision is refused; the writer then reads what is stored, not its
        // unsaved value.
        await Assert.ThrowsAnyAsync<Exception>(() => attachmentProvider.SaveAttachmentAsync(attachmentsId, "samples", "1-00000000000000000000000000000000", new[] { 1.0 }));
        // Still the original 500 values: the refused write changed nothing.
        Assert.Equal(values, await repository.GetJsonAttachmentsAsync<double[]>(attachmentsId, "samples"));

        // The stored bytes are gzip data.
        var raw = await (await _couchDb.GetAsync($"{Uri.EscapeDataString(attachmentsId)}/samples")).Content.ReadAsByteArrayAsync();
        // Read over plain HTTP from the fixture, the bytes begin with 1F 8B, while
        // GetJsonAttachmentsAsync above returned the decoded values.
        Assert.Equal(new byte[] { 0x1F, 0x8B }, raw.Take(2).ToArray());

        var reader = _couchDb.CreateService();
        Assert.Equal(values, await reader.GetJsonAttachmentsAsync<double[]>(attachmentsId, "samples"));

        // The attachments document itself, read under the same ID after the attachment, as the
        // import does.
        var document = await reader.GetDocumentAsync<AttachmentsDocument>(attachmentsId);
        // Adding an attachment makes a new revision of its document, so the document carries the
        // revision the attachment save returned.
        Assert.Equal(revision, document.Revision);

        var provider = new AttachmentProvider(NullLogger<AttachmentProvider>.Instance, reader);
        // The clear returns a new revision; afterwards the attachment reads as null and
        // GetAttachmentsRevisionAsync reports that revision.
        var cleared = await provider.ClearAllAttachmentAsync(attachmentsId, revision);
        Assert.Null(await provider.GetAttachmentAsync<double[]>(attachmentsId, "samples"));
        Assert.Equal(cleared, await provider.GetAttachmentsRevisionAsync(attachmentsId));
    }
}
