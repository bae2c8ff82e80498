/*
 * Checks the rules beneath the repository's jobs: how each query field filters nodes, which paging
 * defaults are written back into the query, what an update keeps or replaces when a field is null,
 * and how insert treats old dates. The filter test saves four nodes once and runs one query per
 * field, comparing the sorted names of each result. The other tests read stored rows back through
 * a separate context.
 */
using System.Text.Json.Nodes;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Enums;
using Microsoft.EntityFrameworkCore;
using static FlatNodeRepository.Tests.Setup;

namespace FlatNodeRepository.Tests
{
    /// <summary>The rules the jobs rest on: filters, paging defaults, update and date rules.</summary>
    public class RepositoryRuleTests
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        /// <summary>
        /// Builds dates of kind Utc at midnight, so the bounds used below fall exactly on the
        /// stored values.
        /// </summary>
        private static DateTime Utc(int year, int month, int day) => new(year, month, day, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public async Task BuildQueryExpression_applies_each_filter_and_drops_deleted_nodes()
        {
            var repository = Repository();
            var owner = Guid.NewGuid();
            var alpha = new NodeEntity
            {
                Name = "Alpha", Code = "alpha", Description = "plain", Type = "document", IsPublish = true, IsSearchable = true,
                OwnerId = owner, StatusObj = StatusEnum.Active, WorkflowState = "approved", MetadataContentObj = new JsonObject { ["note"] = "needle" },
                CreatedOnDate = Utc(2020, 1, 1), LastModifiedOnDate = Utc(2020, 1, 2), PublishStartDate = Utc(2020, 5, 1), PublishEndDate = Utc(2020, 5, 20),
            };
            var beta = new NodeEntity
            {
                Name = "Beta", Code = "beta", Description = "needle in hay", Type = "folder", WorkflowState = "draft",
                CreatedOnDate = Utc(2021, 1, 1), LastModifiedOnDate = Utc(2021, 6, 1), PublishStartDate = Utc(2021, 1, 1),
            };
            var gamma = new NodeEntity { Name = "Gamma", Code = "gamma-needle", Type = "document", CreatedOnDate = Utc(2022, 1, 1) };
            // Gone is saved already deleted and is expected in no result below, although its code
            // is needle.
            await repository.SaveAsync(_app, new[] { alpha, beta, gamma, new NodeEntity { Name = "Gone", Code = "needle", IsDeleted = true } }, _actor);

            async Task<string> Names(FlatNodeQueryModel query) =>
                string.Join(",", (await repository.GetAllAsync(_app, query)).Items.Select(x => x.Name).Order());

            Assert.Equal("Alpha,Beta,Gamma", await Names(new FlatNodeQueryModel()));
            // Id and ListId must both hold, so only Beta remains. With Alpha as the only listed
            // id, no node remains.
            Assert.Equal("Beta", await Names(new FlatNodeQueryModel { ListId = new[] { alpha.Id, beta.Id }, Id = beta.Id }));
            Assert.Equal("", await Names(new FlatNodeQueryModel { ListId = new[] { alpha.Id }, Id = beta.Id }));
            // Full-text search is expected to find needle in Alpha's metadata, Beta's description
            // and Gamma's code.
            Assert.Equal("Alpha,Beta,Gamma", await Names(new FlatNodeQueryModel { FullTextSearch = "needle" }));
            // Only Beta holds both needle and hay, and it is the only node expected.
            Assert.Equal("Beta", await Names(new FlatNodeQueryModel { ListTextSearch = new List<string> { "needle", "hay" } }));
            Assert.Equal("Alpha,Gamma", await Names(new FlatNodeQueryModel { Codes = new List<string> { "alpha", "gamma-needle" } }));
            Assert.Equal("Beta", await Names(new FlatNodeQueryModel { Types = new List<string> { "folder" } }));
            Assert.Equal("Beta,Gamma", await Names(new FlatNodeQueryModel { IsPublish = false }));
            Assert.Equal("Alpha", await Names(new FlatNodeQueryModel { IsSearchable = true }));
            Assert.Equal("Alpha", await Names(new FlatNodeQueryModel { OwnerId = owner }));
            // Beta and Gamma have no status set and are expected to match Draft or Inactive. The
            // Active Alpha is left out.
            Assert.Equal("Beta,Gamma", await Names(new FlatNodeQueryModel { StatusList = new List<StatusEnum> { StatusEnum.Draft, StatusEnum.Inactive } }));
            // The bounds are inclusive: a range covering only the day of Beta's last change still
            // finds it.
            Assert.Equal("Beta", await Names(new FlatNodeQueryModel { LastModifiedDateFrom = Utc(2021, 6, 1), LastModifiedDateTo = Utc(2021, 6, 1) }));
            // Alpha, created on 1 January 2020, falls one day before this range, and Gamma,
            // created in 2022, falls after it.
            Assert.Equal("Beta", await Names(new FlatNodeQueryModel { CreatedOnDateFrom = Utc(2020, 1, 2), CreatedOnDateTo = Utc(2021, 12, 31) }));
            // Alpha, published from 1 to 20 May 2020, spans the date, and Beta starts later, so
            // both pass. Gamma has no publish dates and is left out.
            Assert.Equal("Alpha,Beta", await Names(new FlatNodeQueryModel { PublishDateFrom = Utc(2020, 5, 10) }));
            // With the same date as upper bound, only Alpha, which started before it, remains.
            Assert.Equal("Alpha", await Names(new FlatNodeQueryModel { PublishDateTo = Utc(2020, 5, 10) }));
            Assert.Equal("Beta", await Names(new FlatNodeQueryModel { WorkflowState = new List<string> { "draft" } }));
        }

        [Fact]
        public async Task Paging_defaults_are_written_back_into_the_query()
        {
            var repository = Repository();
            var pageQuery = new FlatNodeQueryModel();
            var idQuery = new FlatNodeQueryModel();

            var page = await repository.GetAllAsync(_app, pageQuery);
            await repository.ListIdObjectsAsync(_app, idQuery);

            // A query with no paging is filled in place: page size 20 and page 1 for pages, which
            // the result also reports, and page size 50 and page 1 for id lists.
            Assert.Equal((20, 1, 20, 1), (pageQuery.PageSize, pageQuery.CurrentPage, page.PageSize, page.Page));
            Assert.Equal((50, 1), (idQuery.PageSize, idQuery.CurrentPage));
        }

        [Fact]
        public async Task Update_keeps_parent_name_and_code_when_null_and_gives_an_ownerless_node_to_the_actor()
        {
            var repository = Repository();
            var parent = Guid.NewGuid();
            var node = await repository.SaveAsync(_app, new NodeEntity { Name = "First", Code = "first", ParentId = parent, OwnerId = Guid.NewGuid(), Description = "old" }, null);

            // An update with only the id keeps the name, code and parent, which come in null, but
            // writes the null description. The null owner is replaced by the acting user.
            await repository.SaveAsync(_app, new NodeEntity { Id = node.Id }, _actor);
            using (var db = Context(Default))
            {
                var stored = await db.NodeEntities.SingleAsync(x => x.Id == node.Id);
                Assert.Equal(("First", "first", parent, _actor, (string?)null), (stored.Name, stored.Code, stored.ParentId, stored.OwnerId, stored.Description));
            }

            var owner = Guid.NewGuid();
            var newParent = Guid.NewGuid();
            // This update comes from a new repository with no actor. It sets name, parent and
            // owner, keeps the code, and leaves the last modifier from the update before.
            await Repository().SaveAsync(_app, new NodeEntity { Id = node.Id, Name = "Second", ParentId = newParent, OwnerId = owner }, null);
            using (var db = Context(Default))
            {
                var stored = await db.NodeEntities.SingleAsync(x => x.Id == node.Id);
                Assert.Equal(("Second", "first", newParent, owner, _actor), (stored.Name, stored.Code, stored.ParentId, stored.OwnerId, stored.LastModifiedByUserId));
            }
        }

        [Fact]
        public async Task Save_does_not_take_over_a_node_of_another_application_in_the_same_database()
        {
            var node = await Repository().SaveAsync(_app, Node("Mine"), _actor);

            // Saving the same id under another application is expected to throw DbUpdateException,
            // and the node keeps its name under its own application.
            await Assert.ThrowsAsync<DbUpdateException>(() => Repository().SaveAsync(Guid.NewGuid(), new NodeEntity { Id = node.Id, Name = "Theirs" }, _actor));

            Assert.Equal("Mine", (await Repository().FindAsync(_app, node.Id)).Name);
        }

        [Fact]
        public async Task Insert_replaces_dates_up_to_1900_with_now()
        {
            // Taken a minute before the save, so that a time set by the save is later than it.
            var before = DateTime.UtcNow.AddMinutes(-1);

            // CreatedOnDate, in 1900, is expected to be replaced with the time of the save, while
            // LastModifiedOnDate, in 1901, is kept as given.
            var node = await Repository().SaveAsync(_app, new NodeEntity { Name = "Dated", CreatedOnDate = Utc(1900, 12, 31), LastModifiedOnDate = Utc(1901, 1, 1) }, _actor);

            using var db = Context(Default);
            var stored = await db.NodeEntities.SingleAsync(x => x.Id == node.Id);
            Assert.True(stored.CreatedOnDate > before);
            Assert.Equal(Utc(1901, 1, 1), stored.LastModifiedOnDate);
        }
    }
}
