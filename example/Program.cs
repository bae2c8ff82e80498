// Saves, reads and soft-deletes nodes of two applications, each in its own database.
// Needs ConnectionStrings__Default; ConnectionStrings__<application id> overrides one application.
using System.Text.Json.Nodes;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FlatNodeMng.BusinessPostgreSql;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.NodeMng.Business;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Npgsql;

// Fresh ids on every run; the configuration below keys each application's connection string by
// these ids.
var appA = Guid.NewGuid();
var appB = Guid.NewGuid();

// Read from environment variables only; without it, nothing touches a database.
var defaults = new ConfigurationBuilder().AddEnvironmentVariables().Build().GetConnectionString("Default")
    ?? throw new InvalidOperationException("Set ConnectionStrings__Default to a PostgreSQL connection string.");
// Each entry copies the default connection string and changes only the database name. Environment
// variables are added after the in-memory entries, and the later provider wins, so they can
// replace either entry.
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        [$"ConnectionStrings:{appA}"] = new NpgsqlConnectionStringBuilder(defaults) { Database = "flatnodes_example_a" }.ConnectionString,
        [$"ConnectionStrings:{appB}"] = new NpgsqlConnectionStringBuilder(defaults) { Database = "flatnodes_example_b" }.ConnectionString,
    })
    .AddEnvironmentVariables()
    .Build();

var resolver = new ConfigurationConnectionStringResolver(configuration);
var context = new FileMngDataContext(new DbContextOptionsBuilder<FileMngDataContext>().UseNpgsql(defaults).Options);
foreach (var app in new[] { appA, appB })
{
    // EnsureCreated creates the database and its tables when the database is missing, and does
    // nothing when it already exists.
    context.ChangeDatabaseConnection(resolver.GetConnectionString(app));
    context.Database.EnsureCreated();
}

IFlatNodeRepository repository = new PostgreSqlFlatNodeRepository(
    new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())), new NodeCacheKeyBuilder(), context, resolver);

var actor = Guid.NewGuid();
// Empty ids give each node a new Guid and an insert. The first node's blank Code is derived from
// its Name, each owner becomes the actor, and the results keep input order.
var saved = await repository.SaveAsync(appA, new[]
{
    new NodeEntity { Name = "Annual Report", Code = " ", Type = "document", IsPublish = true },
    new NodeEntity { Name = "Invoice 2026", Code = "invoice-2026", Type = "document", MetadataObj = new JsonObject { ["client"] = "Acme" } },
    new NodeEntity { Name = "Archive", Code = "archive", Type = "folder" },
}, actor);
await repository.SaveAsync(appB, new NodeEntity { Name = "Other application's node", Type = "document" }, actor);
foreach (var node in saved)
    Console.WriteLine($"saved {node.Id} code={node.Code} owner={node.OwnerId == actor}");

var report = saved.First();
// The same id makes this an update of the stored row: the null Code keeps the stored code, and the
// node's cache key is cleared.
await repository.SaveAsync(appA, new NodeEntity { Id = report.Id, Name = "Annual Report 2026", Type = "document", IsPublish = true }, actor);

// Matches both documents of application A; GetAllAsync writes the paging defaults 20 and 1 into
// this model.
var documents = new FlatNodeQueryModel { Types = new List<string> { "document" }, Sort = "name" };
var page = await repository.GetAllAsync(appA, documents);
Console.WriteLine($"page {page.Page} of size {page.PageSize}: {page.TotalCount} documents: {string.Join(", ", page.Items.Select(x => x.Name))}");
// Only the report was saved with IsPublish true, so this prints 1.
Console.WriteLine($"published: {await repository.CountAllAsync(appA, new FlatNodeQueryModel { IsPublish = true })}");
Console.WriteLine($"search 'acme': {string.Join(", ", (await repository.ListAllAsync(appA, new FlatNodeQueryModel { FullTextSearch = "Acme" })).Select(x => x.Name))}");
Console.WriteLine($"ids of B: {string.Join(", ", (await repository.ListIdObjectsAsync(appB, new FlatNodeQueryModel())).Select(x => x.Id))}");
// The save cleared this node's key, so the updated name is read from the database and then cached.
Console.WriteLine($"find: {(await repository.FindAsync(appA, report.Id))?.Name}");
Console.WriteLine($"by ids: {string.Join(", ", (await repository.ListByIdsAsync(appA, saved.Select(x => x.Id))).Select(x => x.Code))}");
await repository.DeleteAsync(appA, report.Id);
// Delete cleared the key and queries skip soft-deleted rows, so find prints none and the count
// covers the two live nodes.
Console.WriteLine($"after delete: find={(await repository.FindAsync(appA, report.Id))?.Name ?? "none"}, count={await repository.CountAllAsync(appA, new FlatNodeQueryModel())}");
