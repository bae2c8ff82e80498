using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FlatNodeMng.BusinessPostgreSql;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB;
using GALREVAN.NodeMng.Business;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace FlatNodeRepository.Tests
{
    /// <summary>
    /// Joins the real classes as the example does, against the database of ConnectionStrings__Default
    /// and a second one beside it, both created on first use.
    /// </summary>
    internal static class Setup
    {
        public static readonly string Default = new ConfigurationBuilder().AddEnvironmentVariables().Build()
            .GetConnectionString("Default") ?? throw new InvalidOperationException("Set ConnectionStrings__Default.");

        public static readonly string Second = new NpgsqlConnectionStringBuilder(Default) { Database = "flatnodes_second" }.ConnectionString;

        static Setup()
        {
            foreach (var connectionString in new[] { Default, Second })
            {
                using var context = Context(connectionString);
                context.Database.EnsureCreated();
            }
        }

        public static FileMngDataContext Context(string connectionString) =>
            new(new DbContextOptionsBuilder<FileMngDataContext>().UseNpgsql(connectionString).Options);

        /// <summary>
        /// A repository on a new context, as a service scope makes one; the application
        /// <paramref name="secondApp"/>, if given, lives in the second database.
        /// </summary>
        public static IFlatNodeRepository Repository(Guid? secondApp = null, IMemoryCache? cache = null)
        {
            var configuration = new ConfigurationBuilder().AddEnvironmentVariables()
                .AddInMemoryCollection(new Dictionary<string, string?> { [$"ConnectionStrings:{secondApp}"] = Second }).Build();
            return new PostgreSqlFlatNodeRepository(new MemoryCacheService(cache ?? new MemoryCache(new MemoryCacheOptions())),
                new NodeCacheKeyBuilder(), Context(Default), new ConfigurationConnectionStringResolver(configuration));
        }

        public static NodeEntity Node(string name, string type = "document") => new() { Name = name, Code = name.ToLowerInvariant(), Type = type };

        /// <summary>Changes a stored name behind the repository's back, to see whether a read comes from the cache.</summary>
        public static void Rename(Guid nodeId, string name)
        {
            using var context = Context(Default);
            context.NodeEntities.Where(x => x.Id == nodeId).ExecuteUpdate(s => s.SetProperty(x => x.Name, name));
        }
    }
}
