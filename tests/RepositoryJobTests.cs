/*
 * Tests each public job of the node repository. Nodes are saved through the repository, and some
 * are then renamed directly in the database behind it. Reading them again shows which reads come
 * from the cache and which from the database. Repositories built with the same memory cache share
 * cached entries. A separate context reads rows back to check what saves and deletes stored.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using static FlatNodeRepository.Tests.Setup;

namespace FlatNodeRepository.Tests
{
    /// <summary>One test a public job of the repository, each on a fresh application.</summary>
    public class RepositoryJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh application and
        /// actor ids and sees no nodes from other tests.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        /// <summary>
        /// Saves Beta, Alpha and a folder named Folder in one call. The tests expect the returned
        /// list to keep that order: saved[0] is Beta, saved[1] Alpha and saved[2] Folder.
        /// </summary>
        private async Task<List<NodeEntity>> SaveThree(GALREVAN.NodeMng.Business.IFlatNodeRepository repository) =>
            (await repository.SaveAsync(_app, new[] { Node("Beta"), Node("Alpha"), Node("Folder", "folder") }, _actor)).ToList();

        [Fact]
        public async Task GetAllAsync_pages_filtered_sorted_nodes_with_total()
        {
            var repository = Repository();
            await SaveThree(repository);
            await repository.SaveAsync(_app, Node("Gamma"), _actor);
            // Three of the four nodes pass the document filter. Sorted by name they are Alpha,
            // Beta and Gamma, so page 2 of size 2 holds only Gamma, while the total still counts
            // all three. The sort key is given in lower case.
            var query = new FlatNodeQueryModel { Types = new List<string> { "document" }, Sort = "name", PageSize = 2, CurrentPage = 2 };

            var page = await repository.GetAllAsync(_app, query);

            Assert.Equal(3, page.TotalCount);
            Assert.Equal(new[] { "Gamma" }, page.Items.Select(x => x.Name));
            // With no sort given, the test expects the nodes newest first, the reverse of the save
            // order.
            Assert.Equal(new[] { "Gamma", "Folder", "Beta", "Alpha" }, (await repository.GetAllAsync(_app, new FlatNodeQueryModel())).Items.Select(x => x.Name));
        }

        [Fact]
        public async Task CountAllAsync_counts_matching_nodes_of_the_application()
        {
            var repository = Repository();
            await SaveThree(repository);
            // This node belongs to another application and must not be counted. Of the three nodes
            // here, two pass the document filter.
            await Repository().SaveAsync(Guid.NewGuid(), Node("Elsewhere"), _actor);

            Assert.Equal(2, await repository.CountAllAsync(_app, new FlatNodeQueryModel { Types = new List<string> { "document" } }));
            Assert.Equal(3, await repository.CountAllAsync(_app, new FlatNodeQueryModel()));
        }

        [Fact]
        public async Task ListAllAsync_reads_the_id_page_through_the_cache_unless_ignored()
        {
            // The same memory cache is passed to every repository in this test, so entries written
            // by one instance are read by the next.
            var cache = new MemoryCache(new MemoryCacheOptions());
            var saved = await SaveThree(Repository(cache: cache));
            var query = new FlatNodeQueryModel { Sort = "Name", PageSize = 2 };

            Assert.Equal(new[] { "Alpha", "Beta" }, (await Repository(cache: cache).ListAllAsync(_app, query)).Select(x => x.Name));
            // Alpha is renamed behind the repository, which leaves the cached page stale.
            Rename(saved[1].Id, "Changed");

            var repository = Repository(cache: cache);
            // Without ignoring the cache, the old page of Alpha and Beta comes back. Ignoring it
            // reads the database, where the names are now Beta, Changed and Folder, so the first
            // two are Beta and Changed.
            Assert.Equal(new[] { "Alpha", "Beta" }, (await repository.ListAllAsync(_app, query, false)).Select(x => x.Name));
            Assert.Equal(new[] { "Beta", "Changed" }, (await repository.ListAllAsync(_app, query, true)).Select(x => x.Name));
        }

        [Fact]
        public async Task ListAllAsync_with_ignoreCache_gives_nothing_when_no_node_matches()
        {
            var repository = Repository();
            await SaveThree(repository);

            // Both the query path and the id path are expected to give an empty list when nothing
            // matches or no id is given.
            Assert.Empty(await repository.ListAllAsync(_app, new FlatNodeQueryModel { Codes = new List<string> { "none" } }, true));
            Assert.Empty(await repository.ListByIdsAsync(_app, Array.Empty<Guid>(), true));
        }

        [Fact]
        public async Task ListIdObjectsAsync_reads_the_database_of_its_own_application()
        {
            var other = Guid.NewGuid();
            var repository = Repository(secondApp: other);
            // Other is saved under the second application before the three nodes of the first.
            // Each read is expected to see only the nodes of the application it names.
            var inOther = await repository.SaveAsync(other, Node("Other"), _actor);
            await SaveThree(repository);

            Assert.Equal(inOther.Id, Assert.Single(await Repository(secondApp: other).ListIdObjectsAsync(other, new FlatNodeQueryModel())).Id);
            Assert.Equal(3, await repository.CountAllAsync(_app, new FlatNodeQueryModel()));
            Assert.Equal(new[] { "Other" }, (await repository.ListAllAsync(other, new FlatNodeQueryModel())).Select(x => x.Name));
        }

        [Fact]
        public async Task ListIdObjectsAsync_pages_ids_with_their_application()
        {
            var repository = Repository();
            var saved = await SaveThree(repository);

            // Sorted by name the nodes are Alpha, Beta and Folder. Page 2 of size 1 is Beta, which
            // is saved[0], and its id object also carries the application id.
            var ids = await repository.ListIdObjectsAsync(_app, new FlatNodeQueryModel { Sort = "Name", PageSize = 1, CurrentPage = 2 });

            Assert.Equal(saved[0].Id, Assert.Single(ids).Id);
            Assert.Equal(_app, ids.Single().ApplicationId);
        }

        [Fact]
        public async Task FindAsync_serves_a_second_read_from_the_cache_until_a_save_or_delete()
        {
            var repository = Repository();
            var node = await repository.SaveAsync(_app, Node("Original"), _actor);
            Assert.Equal("Original", (await repository.FindAsync(_app, node.Id)).Name);

            // The rename bypasses the repository, so the second read still gives the cached
            // Original.
            Rename(node.Id, "Behind");
            Assert.Equal("Original", (await repository.FindAsync(_app, node.Id)).Name);

            // A save through the repository replaces the cached copy, so the next read gives
            // Saved. After the delete, the node is found neither under its application nor under
            // another one.
            await repository.SaveAsync(_app, new NodeEntity { Id = node.Id, Name = "Saved" }, _actor);
            Assert.Equal("Saved", (await repository.FindAsync(_app, node.Id)).Name);

            await repository.DeleteAsync(_app, node.Id);
            Assert.Null(await repository.FindAsync(_app, node.Id));
            Assert.Null(await repository.FindAsync(Guid.NewGuid(), node.Id));
        }

        [Fact]
        public async Task ListByIdsAsync_loads_the_given_nodes_and_caches_them()
        {
            var repository = Repository();
            var saved = await SaveThree(repository);
            // The third id matches no node and is expected to be left out. The names are ordered
            // because the order of the result is not asserted.
            var ids = new[] { saved[0].Id, saved[2].Id, Guid.NewGuid() };

            Assert.Equal(new[] { "Beta", "Folder" }, (await repository.ListByIdsAsync(_app, ids)).Select(x => x.Name).Order());
            // Beta still comes back after the rename, so the nodes loaded by the first call were
            // kept in the cache.
            Rename(saved[0].Id, "Changed");
            Assert.Equal(new[] { "Beta", "Folder" }, (await repository.ListByIdsAsync(_app, ids)).Select(x => x.Name).Order());
            Assert.Empty(await repository.ListByIdsAsync(_app, Array.Empty<Guid>()));
        }

        [Fact]
        public async Task SaveAsync_inserts_with_generated_id_and_code_then_updates_by_id()
        {
            var repository = Repository();
            // A code of only a space is expected to be replaced by one made from the name,
            // tai-lieu-moi. The application, owner and creator are filled in from the call.
            var inserted = await repository.SaveAsync(_app, new NodeEntity { Name = "Tài liệu Mới!", Code = " ", Type = "document" }, _actor);

            Assert.NotEqual(Guid.Empty, inserted.Id);
            Assert.Equal("tai-lieu-moi", inserted.Code);
            Assert.Equal((_app, _actor, _actor), (inserted.ApplicationId, inserted.OwnerId, inserted.CreatedByUserId));

            // The update passes no type, and the stored row is expected to hold content-map
            // afterwards rather than the document type of the insert. Name, code and description
            // take the given values.
            await repository.SaveAsync(_app, new NodeEntity { Id = inserted.Id, Name = "Renamed", Code = "kept", Description = "new" }, _actor);
            using var db = Context(Default);
            var stored = await db.NodeEntities.SingleAsync(x => x.Id == inserted.Id);
            Assert.Equal(("Renamed", "kept", "new", "content-map"), (stored.Name, stored.Code, stored.Description, stored.Type));
        }

        [Fact]
        public async Task DeleteAsync_hides_the_node_from_reads_and_keeps_the_row()
        {
            var repository = Repository();
            var saved = await SaveThree(repository);

            // Delete returns the node it removed. A second delete gives null, and the node drops
            // out of counts and id lookups even with the cache ignored. Its row stays in the
            // database with IsDeleted set.
            Assert.Equal(saved[0].Id, (await repository.DeleteAsync(_app, saved[0].Id)).Id);

            Assert.Null(await repository.DeleteAsync(_app, saved[0].Id));
            Assert.Equal(2, await repository.CountAllAsync(_app, new FlatNodeQueryModel()));
            Assert.Empty(await repository.ListByIdsAsync(_app, new[] { saved[0].Id }, true));
            using var db = Context(Default);
            Assert.True((await db.NodeEntities.SingleAsync(x => x.Id == saved[0].Id)).IsDeleted);
        }

        [Fact]
        public async Task InvalidCache_makes_the_next_read_reload_the_node()
        {
            var repository = Repository();
            var node = await repository.SaveAsync(_app, Node("Original"), _actor);
            await repository.FindAsync(_app, node.Id);
            Rename(node.Id, "Behind");

            // Invalidating drops the cached node, so the next read goes to the database and sees
            // the rename.
            await repository.InvalidCache(_app, node.Id);

            Assert.Equal("Behind", (await repository.FindAsync(_app, node.Id)).Name);
        }
    }
}
