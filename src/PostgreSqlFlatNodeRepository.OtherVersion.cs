/*
 * Reads, pages, counts, saves and soft-deletes NodeEntity rows through one Entity Framework Core
 * context whose connection is switched per application, with a per-node cache in front of id
 * lookups. Every read path goes through BuildQueryExpression, which always drops soft-deleted rows
 * and then ANDs in each filter the query model sets. ChangeDatabase must point the shared context
 * at an application's database before a query runs. The Guid overloads do this and then delegate
 * to the multi-application ones, which run on whatever connection is current. FindAsync and
 * ListByIdsAsync read per-node cache keys and fill them on a miss, while SaveAsync and DeleteAsync
 * commit first and then remove the affected cache keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using Microsoft.Extensions.Configuration;
using GALREVAN.Metadata.Common;

namespace GALREVAN.FlatNodeMng.BusinessPostgreSql
{
    public class PostgreSqlFlatNodeRepository : GALREVAN.NodeMng.Business.IFlatNodeRepository
    {
        /// <summary>
        /// One context serves every application, and ChangeDatabase swaps its connection, so the
        /// connection last set on this instance is the one later queries use.
        /// </summary>
        private readonly FileMngDataContext _dbContext;
        private readonly IDbConnectionStringResolver _dbConnectionStringResolver;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Builds the three cache key shapes used here: per application, per application and node,
        /// and per application and type.
        /// </summary>
        private readonly INodeCacheKeyBuilder _nodeCacheKeyBuilder;

        /// <summary>
        /// Looked up from the context's model metadata on each access, so it follows whatever table
        /// NodeEntity is mapped to.
        /// </summary>
        protected string NodeEntityTableName => _dbContext.Model
            .FindEntityType(typeof(NodeEntity))
            .GetTableName();

        public PostgreSqlFlatNodeRepository(
            ICacheService cacheService,
            INodeCacheKeyBuilder nodeCacheKeyBuilder,
            FileMngDataContext dbContext,
            IDbConnectionStringResolver dbConnectionStringResolver)
        {
            _cacheService = cacheService;
            _nodeCacheKeyBuilder = nodeCacheKeyBuilder;
            _dbContext = dbContext;
            _dbConnectionStringResolver = dbConnectionStringResolver;
        }

        /// <summary>
        /// Switches to the application's database first, because the overload it calls queries on
        /// the context's current connection.
        /// </summary>
        public virtual Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            ChangeDatabase(applicationId);
            return GetAllAsync(new List<Guid> {applicationId}, queryModel);
        }

        public virtual async Task<Pagination<NodeEntity>> GetAllAsync(
            IEnumerable<Guid> applicationIds,
            FlatNodeQueryModel queryModel)
        {
            // Fills missing paging values on the caller's model itself, so page 1 of 20 rows is
            // used when neither is given, and the caller sees these values afterwards.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            IQueryable<NodeEntity> queryExpression = BuildQueryExpression(applicationIds, queryModel);

            var sort = string.Empty;
            // An empty sort and "-LastModifiedOnDate" both take this branch, and this branch
            // orders descending by LastModifiedOnDate, with an empty sort string passed to the
            // pager.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                queryExpression = queryExpression.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                // Any other sort is normalised and handed to the pager as a string; for Sort
                // "Name" no OrderBy is added here, and GetPagedOrderAsync applies the formatted
                // order.
                sort = QueryUtils.FormatSortInput(queryModel.Sort);
            }

            return await queryExpression.GetPagedOrderAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }

        /// <summary>
        /// Same connection switch as the paged overload, then the same filters are counted.
        /// </summary>
        public virtual Task<int> CountAllAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            ChangeDatabase(applicationId);
            return CountAllAsync(new List<Guid> {applicationId}, queryModel);
        }

        /// <summary>
        /// Counts the filtered rows with no paging or sort, so given the same model it gives the
        /// total behind GetAllAsync's pages; like that overload it runs on the current connection.
        /// </summary>
        public virtual async Task<int> CountAllAsync(IEnumerable<Guid> applicationIds, FlatNodeQueryModel queryModel)
        {
            IQueryable<NodeEntity> queryExpression = BuildQueryExpression(applicationIds, queryModel);
            return await queryExpression.CountAsync();
        }

        /// <summary>
        /// Runs in two steps: the filter query returns only ids, and the full nodes then come
        /// through ListByIdsAsync, which may serve some of them from the cache.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(
            Guid applicationId,
            FlatNodeQueryModel queryModel,
            bool ignoreCache)
        {
            var sortExpression = BuildSortExpression(queryModel);
            // ListIdObjectsAsync switches to this application's database before its query.
            var idObjs = await ListIdObjectsAsync(applicationId, queryModel);
            // ListByIdsAsync returns cached nodes before freshly loaded ones, so the order of
            // idObjs is lost; ids A, B, C with only B uncached come back as A, C, B.
            var nodes = await ListByIdsAsync(applicationId, idObjs.Select(x => x.Id), ignoreCache);
            // The order is rebuilt in memory from BuildSortExpression, which falls back to -Name,
            // unlike GetAllAsync's default of newest LastModifiedOnDate first.
            return nodes.AsQueryable().ApplySorting(sortExpression);
        }

        public virtual async Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            ChangeDatabase(applicationId);
            var queryExpression  = BuildQueryExpression(new List<Guid> {applicationId}, queryModel);
            // Projects only the id, so no other columns are loaded; ApplicationId is filled from
            // the argument, not read from the row.
            return await queryExpression.Select(x => new BaseIdEntity
            {
                ApplicationId = applicationId,
                Id = x.Id
            }).ToListAsync();
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(
            Guid applicationId,
            FlatNodeQueryModel queryModel)
        {
            return await ListAllAsync(applicationId, queryModel, false);
        }

        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId)
        {
            string key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);
            // The factory runs only on a cache miss, so the connection switch and query happen
            // only then and a hit touches no database.
            return await _cacheService.GetOrCreate(key, async () =>
            {
                ChangeDatabase(applicationId);
                // AsNoTracking keeps the node that goes into the cache out of this context's
                // change tracker; soft-deleted rows are excluded here too.
                return await _dbContext.NodeEntities.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.ApplicationId.Equals(applicationId) && x.Id.Equals(nodeId) && !x.IsDeleted);
            });
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool ignoreCache)
        {
            if (ignoreCache)
            {
                // Skips the cache for both reading and writing, so nodes loaded this way are not
                // cached.
                return await ListByIdsWithoutCacheAsync(applicationId, nodeIds);
            }

            var res = new List<NodeEntity>();
            var missingCacheNodeIdList = new List<Guid>();
            // Each id costs one cache lookup; hits are collected in input order and misses are
            // queued for a single batched database query.
            foreach (var nodeId in nodeIds)
            {
                var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);
                var cachedValue = await _cacheService.Get<NodeEntity>(key);
                if (cachedValue == null)
                {
                    missingCacheNodeIdList.Add(nodeId);
                    continue;
                }
                res.Add(cachedValue);
            }
            if (missingCacheNodeIdList.Any())
            {
                var missingNodes = await ListByIdsWithoutCacheAsync(applicationId, missingCacheNodeIdList);
                // Ids with no live row, missing or soft-deleted, are dropped, so the result can
                // hold fewer nodes than ids asked for.
                if (missingNodes == null || !missingNodes.Any())
                {
                    return res;
                }
                // Only the freshly loaded nodes are written back, under the same per-node keys
                // read above and by FindAsync.
                await SetCacheNode(applicationId, missingNodes);
                res.AddRange(missingNodes);
            }

            return res;
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            return ListByIdsAsync(applicationId, nodeIds, false);
        }

        /// <summary>
        /// An empty nodeIds list would add no id filter, so it gives an empty result here.
        /// </summary>
        protected virtual async Task<IEnumerable<NodeEntity>> ListByIdsWithoutCacheAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            if (!nodeIds.Any())
            {
                return new List<NodeEntity>();
            }

            ChangeDatabase(applicationId);
            // Reuses the common filter with only ListId set, so soft-deleted rows are left out
            // here as well.
            var queryExpression = BuildQueryExpression(
                new[] {applicationId},
                new FlatNodeQueryModel {ListId = nodeIds});
            return await queryExpression.ToListAsync();
        }

        public virtual async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid? actorId)
        {
            // Wraps the node in a one-element batch and returns the single saved instance, which
            // is the node itself on create or the stored row on update.
            return (await SaveAsync(applicationId, new[] {node}, false, actorId)).FirstOrDefault();
        }

        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId)
        {
            return await SaveAsync(applicationId, nodes, false, actorId);
        }

        /// <summary>
        /// Stages every node in the context inside the loop and commits them all with one
        /// SaveChangesAsync call after it.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool refreshCache, Guid? actorId)
        {
            var updated = new List<NodeEntity>();
            foreach (var node in nodes)
            {
                // A node without a type gets the default one.
                node.Type ??= GetDefaultNodeType(node);

                NodeEntity nodeUpdate = null;
                // An empty id marks a new record and gets a fresh Guid. Any other id is looked up,
                // and if no row of this application is found, the node is inserted under that id.
                if (node.Id == Guid.Empty)
                {
                    node.Id = Guid.NewGuid();
                }
                else
                {
                    ChangeDatabase(applicationId);
                    // The id lookup has no IsDeleted filter, so a soft-deleted row of this application
                    // is found and updated, and the update can restore it through IsDeleted.
                    nodeUpdate = await _dbContext.NodeEntities.Where(x => x.Id == node.Id && x.ApplicationId == applicationId).FirstOrDefaultAsync();
                }

                // The application id argument overrides whatever the incoming node carries.
                node.ApplicationId = applicationId;
                // Runs before the create/update split, so a blank Code is filled from Name in both
                // paths; a null Code on update is left as it is and keeps the stored one.
                if (nodeUpdate == null || node.Code != null)
                {
                    BuildNodeCode(node);
                }
                if (nodeUpdate == null)
                {
                    //Create new
                    nodeUpdate = node;
                    nodeUpdate.Code = node.Code;
                    // A new node without an owner is owned by the actor; creator and modifier ids
                    // are set only when an actor is given, otherwise the node's own values stay.
                    nodeUpdate.OwnerId ??= actorId;
                    if (actorId != null)
                    {
                        nodeUpdate.CreatedByUserId = actorId;
                    }

                    // Dates that are missing or not after year 1900 become the current UTC time;
                    // default(DateTime), year 1, becomes now, while a supplied later value is
                    // kept.
                    nodeUpdate.CreatedOnDate = node.CreatedOnDate is {Year: > 1900} ? node.CreatedOnDate : DateTime.UtcNow;
                    nodeUpdate.LastModifiedOnDate =
                        node.LastModifiedOnDate is {Year: > 1900} ? node.LastModifiedOnDate : DateTime.UtcNow;

                    if (actorId != null)
                    {
                        nodeUpdate.LastModifiedByUserId = actorId;
                    }

                    _dbContext.NodeEntities.Add(nodeUpdate);
                    updated.Add(nodeUpdate);
                }
                else
                {
                    //add value
                    nodeUpdate.ApplicationId = applicationId;
                    // Fields from here on are copied unconditionally, so a null or default value
                    // in the incoming node overwrites the stored one; CreatedOnDate and
                    // CreatedByUserId are not touched.
                    nodeUpdate.LanguageCode = node.LanguageCode;
                    nodeUpdate.NodeTypeObj = node.NodeTypeObj;
                    nodeUpdate.StatusObj = node.StatusObj;
                    nodeUpdate.Type = node.Type;
                    nodeUpdate.Description = node.Description;
                    nodeUpdate.SortOrder = node.SortOrder;
                    nodeUpdate.CompletePath = node.CompletePath;
                    nodeUpdate.CompleteCode = node.CompleteCode;
                    nodeUpdate.CompleteName = node.CompleteName;

                    nodeUpdate.ImageUrl = node.ImageUrl;
                    nodeUpdate.MappedId = node.MappedId;
                    nodeUpdate.MappedPath = node.MappedPath;
                    nodeUpdate.Keywords = node.Keywords;

                    // ParentId, Name and Code are replaced only when a non-null, different value
                    // is given, so leaving them null keeps the stored ones.
                    if (node.ParentId != null && node.ParentId != nodeUpdate.ParentId)
                    {
                        nodeUpdate.ParentId = node.ParentId;
                    }

                    if (node.Name != null && !node.Name.Equals(nodeUpdate.Name))
                    {
                        nodeUpdate.Name = node.Name;
                    }

                    if (node.Code != null && !node.Code.Equals(nodeUpdate.Code))
                    {
                        nodeUpdate.Code = node.Code;
                    }

                    nodeUpdate.ObjectId = node.ObjectId;
                    nodeUpdate.ObjectType = node.ObjectType;
                    nodeUpdate.MetaContentType = node.MetaContentType;
                    nodeUpdate.MetadataJson = node.MetadataJson;
                    // Falls back to the actor when the node has no owner; with both null the
                    // stored owner is cleared.
                    nodeUpdate.OwnerId = node.OwnerId ?? actorId;

                    nodeUpdate.IsDeleted = node.IsDeleted;
                    nodeUpdate.IsPublish = node.IsPublish;
                    nodeUpdate.PublishOnDate = node.PublishOnDate;
                    nodeUpdate.PublishStartDate = node.PublishStartDate;
                    nodeUpdate.PublishEndDate = node.PublishEndDate;
                    nodeUpdate.IsSearchable = node.IsSearchable;

                    nodeUpdate.RelatedBaseCategory = node.RelatedBaseCategory;
                    nodeUpdate.RelatedFondId = node.RelatedFondId;
                    nodeUpdate.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                    nodeUpdate.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                    nodeUpdate.RelatedRecordId = node.RelatedRecordId;
                    nodeUpdate.RelatedProjectId = node.RelatedProjectId;
                    nodeUpdate.RelatedTaskId = node.RelatedTaskId;
                    nodeUpdate.RelatedRespartnerId = node.RelatedRespartnerId;

                    nodeUpdate.RelatedObject1 = node.RelatedObject1;
                    nodeUpdate.RelatedObject1Type = node.RelatedObject1Type;
                    nodeUpdate.RelatedObject2 = node.RelatedObject2;
                    nodeUpdate.RelatedObject2Type = node.RelatedObject2Type;
                    nodeUpdate.RelatedFileId = node.RelatedFileId;
                    nodeUpdate.RelatedObjectIds = node.RelatedObjectIds;
                    nodeUpdate.RelatedObjsJson = node.RelatedObjsJson;
                    nodeUpdate.WorkflowStatus = node.WorkflowStatus;
                    nodeUpdate.WorkflowState = node.WorkflowState;

                    nodeUpdate.Content = node.Content;
                    nodeUpdate.MetadataObj = node.MetadataObj;
                    nodeUpdate.FileMetadataObject = node.FileMetadataObject;
                    nodeUpdate.MetadataContentObj = node.MetadataContentObj;
                    nodeUpdate.LabelsObjs = node.LabelsObjs;
                    nodeUpdate.ACLObject = node.ACLObject;

                    if (actorId != null)
                        nodeUpdate.LastModifiedByUserId = actorId;
                    // Unlike the create path, the incoming LastModifiedOnDate is ignored and the
                    // time of this save is stamped.
                    nodeUpdate.LastModifiedOnDate = DateTime.UtcNow;

                    // nodeUpdate came from a tracked query, and Update marks all its properties
                    // modified, so every column is written.
                    _dbContext.NodeEntities.Update(nodeUpdate);
                    updated.Add(nodeUpdate);
                }
            }

            // Switches again before committing because a batch of only new nodes never switched
            // inside the loop.
            ChangeDatabase(applicationId);
            await _dbContext.SaveChangesAsync();

            // The per-application key is removed only on request, while the per-type and per-node
            // keys below are removed for each saved node.
            if (refreshCache)
            {
                await InvalidCache(applicationId);
            }

            foreach (var x in updated)
            {
                // Type was filled at the top of the loop, so the type key can be built here.
                await InvalidCache(applicationId, x.Type!);
                await InvalidCache(applicationId, x.Id);
            }

            // Returns the instances the context holds after the commit, with the ids, owners and
            // timestamps set above.
            return updated;
        }

        /// <summary>
        /// Soft-deletes by setting IsDeleted; returns null when no live row of this application has
        /// the id, including a row that is already deleted.
        /// </summary>
        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId)
        {
            ChangeDatabase(applicationId);
            var exist = await _dbContext.NodeEntities.FirstOrDefaultAsync(x =>
                x.Id == nodeId && x.IsDeleted == false && x.ApplicationId == applicationId);
            if (exist == null)
            {
                return null;
            }

            exist.IsDeleted = true;
            _dbContext.NodeEntities.Update(exist);

            await _dbContext.SaveChangesAsync();

            // Only the per-node key is removed here; per-type and per-application keys are left as
            // they are.
            await InvalidCache(applicationId, nodeId);
            return exist;
        }

        /// <summary>
        /// Builds a deferred query on the context's current connection and runs nothing itself, so
        /// callers switch the database before executing it; each filter is applied only when its
        /// value is set.
        /// </summary>
        public virtual IQueryable<NodeEntity> BuildQueryExpression(
            IEnumerable<Guid> applicationIds,
            FlatNodeQueryModel query)
        {
            IQueryable<NodeEntity> queryExpression = _dbContext.NodeEntities.Where(n => !n.IsDeleted);

            // A null or empty id list adds no application filter, so every live node in the
            // connected database matches.
            if (applicationIds != null && applicationIds.Any())
            {
                queryExpression = queryExpression.Where(n => applicationIds.Contains(n.ApplicationId));
            }

            if (query.ListId != null && query.ListId.Any())
            {
                queryExpression = queryExpression.Where(n => query.ListId.Contains(n.Id));
            }

            if (query.Id != null)
            {
                queryExpression = queryExpression.Where(n => n.Id == query.Id.Value);
            }

            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                // The one term is matched as a substring in any of five text columns.
                queryExpression = queryExpression.Where(n => n.Name.Contains(query.FullTextSearch) ||
                                                             n.Code.Contains(query.FullTextSearch) ||
                                                             n.Description.Contains(query.FullTextSearch) ||
                                                             n.MetadataJson.Contains(query.FullTextSearch) ||
                                                             n.MetadataContentJson.Contains(query.FullTextSearch));
            }

            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                // Each term adds its own Where, so a node must match every term; terms a and b
                // keep a node with a in its Name and b in its Description. foreach gives each
                // lambda its own textSearch.
                foreach (var textSearch in query.ListTextSearch)
                {
                    queryExpression = queryExpression.Where(n =>
                        n.Name.Contains(textSearch) ||
                        n.Code.Contains(textSearch) ||
                        n.Description.Contains(textSearch) ||
                        n.MetadataJson.Contains(textSearch) ||
                        n.MetadataContentJson.Contains(textSearch));
                }
            }

            if (query.Codes != null && query.Codes.Any())
            {
                queryExpression = queryExpression.Where(n => query.Codes.Contains(n.Code));
            }

            if (query.Types != null && query.Types.Any())
            {
                queryExpression = queryExpression.Where(n => query.Types.Contains(n.Type));
            }

            if (query.IsPublish != null)
            {
                queryExpression = queryExpression.Where(n => n.IsPublish == query.IsPublish.Value);
            }

            if (query.IsSearchable != null)
            {
                queryExpression = queryExpression.Where(n => n.IsSearchable == query.IsSearchable.Value);
            }

            if (query.OwnerId != null)
            {
                queryExpression = queryExpression.Where(n => n.OwnerId == query.OwnerId.Value);
            }

            if (query.StatusList != null && query.StatusList.Any())
            {
                // Status is compared as an int, so the enum values are cast before Contains.
                queryExpression = queryExpression.Where(n => query.StatusList.Select(x => (int) x).Contains(n.Status));
            }

            if (query.LastModifiedDateFrom.HasValue)
            {
                // Both date bounds here and below are inclusive.
                queryExpression = queryExpression.Where(n => n.LastModifiedOnDate >= query.LastModifiedDateFrom.Value);
            }

            if (query.LastModifiedDateTo.HasValue)
            {
                queryExpression = queryExpression.Where(n => n.LastModifiedOnDate <= query.LastModifiedDateTo.Value);
            }

            if (query.CreatedOnDateFrom.HasValue)
            {
                queryExpression = queryExpression.Where(n => n.CreatedOnDate >= query.CreatedOnDateFrom.Value);
            }

            if (query.CreatedOnDateTo.HasValue)
            {
                queryExpression = queryExpression.Where(n => n.CreatedOnDate <= query.CreatedOnDateTo.Value);
            }

            if (query.PublishDateFrom.HasValue)
            {
                // Matches when either the publish start or end reaches the lower bound, and the
                // upper bound below works the same way, so a node whose window only partly
                // overlaps the range can match.
                queryExpression = queryExpression.Where(n =>
                    n.PublishStartDate >= query.PublishDateFrom.Value || n.PublishEndDate >= query.PublishDateFrom.Value);
            }

            if (query.PublishDateTo.HasValue)
            {
                queryExpression = queryExpression.Where(n =>
                    n.PublishStartDate <= query.PublishDateTo.Value || n.PublishEndDate <= query.PublishDateTo.Value);
            }

            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                queryExpression = queryExpression.Where(n => query.WorkflowState.Contains(n.WorkflowState));
            }

            return queryExpression;
        }

        /// <summary>
        /// Removes the per-application key; SaveAsync calls this only when refreshCache is true.
        /// </summary>
        public virtual async Task InvalidCache(Guid applicationId)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId);
            await _cacheService.Remove(key);
        }

        /// <summary>
        /// Removes the per-node key that FindAsync and ListByIdsAsync read.
        /// </summary>
        public virtual async Task InvalidCache(Guid applicationId, Guid nodeId)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);
            await _cacheService.Remove(key);
        }

        /// <summary>
        /// Removes the per-type key; SaveAsync clears it for each saved node's type.
        /// </summary>
        public virtual async Task InvalidCache(Guid applicationId, string type)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, type);
            await _cacheService.Remove(key);
        }

        /// <summary>
        /// SaveAsync uses this when a node has no Type; it returns content whatever the node, and
        /// being virtual a subclass can choose per node.
        /// </summary>
        protected virtual string GetDefaultNodeType(NodeEntity node)
        {
            return "content";
        }

        /// <summary>
        /// Writes each node under its per-node key, so the next FindAsync or ListByIdsAsync for
        /// that id is served from the cache.
        /// </summary>
        protected virtual async Task SetCacheNode(Guid applicationId, IEnumerable<NodeEntity> missingNodes)
        {
            foreach (var x in missingNodes)
            {
                var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, x.Id);
                await _cacheService.Set(key, x);
            }
        }

        /// <summary>
        /// A non-blank Code is kept; a null, empty or whitespace Code is derived from Name with
        /// ToUniqueName.
        /// </summary>
        protected virtual void BuildNodeCode(NodeEntity node)
        {
            if (!string.IsNullOrWhiteSpace(node.Code))
            {
                return;
            }

            node.Code = node.Name.ToUniqueName();
        }

        /// <summary>
        /// Resolves the application's connection string and points the shared context at it; any
        /// database access for an application must come after a call to this for that application.
        /// </summary>
        protected virtual void ChangeDatabase(Guid applicationId)
        {
            var connectionString = _dbConnectionStringResolver.GetConnectionString(applicationId);
            _dbContext.ChangeDatabaseConnection(connectionString);
        }

        /// <summary>
        /// Used by ListAllAsync for its in-memory sort; a blank Sort gives -Name, and any other
        /// value goes through FormatSortInput as in GetAllAsync.
        /// </summary>
        protected virtual string BuildSortExpression(PaginationRequest queryModel)
        {
            string sortExpression;
            if (string.IsNullOrWhiteSpace(queryModel.Sort))
            {
                sortExpression = "-Name";
            }
            else
            {
                sortExpression = QueryUtils.FormatSortInput(queryModel.Sort);
            }

            return sortExpression;
        }
    }
}
