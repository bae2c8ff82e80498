/*
 * Stores flat content nodes in each application's own PostgreSQL database, using one Entity
 * Framework context whose connection is switched before database access. Every filtered query
 * starts from BuildQueryExpression, which drops soft-deleted rows and adds the caller's filters.
 * The paged and counting methods sort and page that query. ListAllAsync pages only the IDs, then
 * loads the full nodes through the per-node cache. Reads by ID try the cache first and fill it
 * from the database on a miss, while SaveAsync and DeleteAsync commit their changes and then
 * remove the affected cache keys so later reads reload them.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.DB;
using GALREVAN.Framework.Cache;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Common;
using GALREVAN.NodeMng.Business;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.FlatNodeMng.BusinessPostgreSql
{
    public class PostgreSqlFlatNodeRepository : IFlatNodeRepository
    {
        /// <summary>
        /// One context is shared by all methods, and its connection is switched per application, so
        /// each method must switch before touching the database.
        /// </summary>
        private readonly FileMngDataContext _dbContext;
        private readonly IDbConnectionStringResolver _dbConnectionStringResolver;
        private readonly ICacheService _cacheService;
        private readonly INodeCacheKeyBuilder _nodeCacheKeyBuilder;

        /// <summary>
        /// Reads the mapped table name from the Entity Framework model metadata, so it follows
        /// whatever table mapping the context configures for NodeEntity.
        /// </summary>
        protected string NodeEntityTableName =>
                _dbContext.Model.FindEntityType(typeof(NodeEntity)).GetTableName();

        public PostgreSqlFlatNodeRepository(
            ICacheService cacheService,
            INodeCacheKeyBuilder nodeCacheKeyBuilder,
            FileMngDataContext dbContext,
            IDbConnectionStringResolver dbConnectionStringResolver)
        {
            _cacheService = cacheService;
            _nodeCacheKeyBuilder = nodeCacheKeyBuilder;
            this._dbContext = dbContext;
            this._dbConnectionStringResolver = dbConnectionStringResolver;
        }

        public virtual Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            // Points the context at this application's database before the multi-application
            // overload runs, since that overload does not switch on its own.
            ChangeDatabase(applicationId);
            return GetAllAsync(new[] { applicationId }, queryModel);
        }

        public virtual async Task<Pagination<NodeEntity>> GetAllAsync(IEnumerable<Guid> applicationIds, FlatNodeQueryModel queryModel)
        {
            // These defaults are written back into the caller's model, so the same model reused
            // later keeps page size 20 and page 1. For example, a model with only Sort set asks
            // for rows 1 to 20.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQueryExpression(applicationIds, queryModel);

            var sortExpression = BuildSortExpression(queryModel);

            // The casts are valid because both values were just given defaults above.
            return await query.GetPagedOrderAsync((int)queryModel.CurrentPage,
                                                (int)queryModel.PageSize,
                                                sortExpression);
        }


        public virtual Task<int> CountAllAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            ChangeDatabase(applicationId);
            return CountAllAsync(new[] { applicationId }, queryModel);
        }

        public virtual async Task<int> CountAllAsync(IEnumerable<Guid> applicationIds, FlatNodeQueryModel queryModel)
        {
            // No paging defaults are needed here, because the count covers every row that matches
            // the filters.
            var query = BuildQueryExpression(applicationIds, queryModel);

            return await query.CountAsync();
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, FlatNodeQueryModel queryModel, bool ignoreCache)
        {
            // Sorting is applied twice. The ID query pages by it, and the cache merge below
            // returns cached nodes before freshly loaded ones, so the final list has to be sorted
            // again to match the page order.
            var sortExpression = BuildSortExpression(queryModel);

            var ids = await ListIdObjectsAsync(applicationId, queryModel);

            // IDs whose nodes are no longer found in the cache or the database are simply missing
            // from the result, so a page can come back shorter than the ID page.
            var nodes = await ListByIdsAsync(applicationId, ids.Select(x => x.Id), ignoreCache);

            return nodes.AsQueryable().ApplySorting(sortExpression);
        }

        public virtual async Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            // The default page size here is 50, not the 20 that GetAllAsync uses. Like there, the
            // defaults are stored into the caller's model.
            queryModel.CurrentPage ??= 1;
            queryModel.PageSize ??= 50;

            ChangeDatabase(applicationId);

            var query = BuildQueryExpression(new[] { applicationId }, queryModel);

            var sortExpression = BuildSortExpression(queryModel);

            return await query.ListIdsAsync((int)queryModel.CurrentPage, (int)queryModel.PageSize, sortExpression);
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, FlatNodeQueryModel queryModel)
        {
            return await ListAllAsync(applicationId, queryModel, false);
        }

        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId)
        {
            var cacheKey = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);

            // On a miss, the loader runs against the database and its result is stored under the
            // per-node key that SaveAsync and DeleteAsync later remove.
            return await _cacheService.GetOrCreate(cacheKey, () => FindWithoutCacheAsync(applicationId, nodeId));
        }

        public async Task<NodeEntity> FindWithoutCacheAsync(Guid applicationId, Guid nodeId)
        {
            ChangeDatabase(applicationId);

            // The query filters by application and skips soft-deleted rows. AsNoTracking keeps the
            // returned node out of the shared context, so a later SaveAsync with the same ID loads
            // its own tracked copy.
            return await _dbContext.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId.Equals(applicationId) && x.Id.Equals(nodeId) && !x.IsDeleted);
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool ignoreCache)
        {
            if (ignoreCache)
            {
                return await ListByIdsWithoutCacheAsync(applicationId, nodeIds);
            }

            var res = new List<NodeEntity>();
            var missingCacheNodeIdList = new List<Guid>();

            // Builds the result in input order for cache hits, one cache read per ID. If the same
            // ID is listed twice and cached, it is returned twice. An empty ID list gives an empty
            // result without a database query.
            foreach (var nodeId in nodeIds)
            {
                var cacheKey = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);
                var node = await _cacheService.Get<NodeEntity>(cacheKey);

                if (node is null)
                {
                    missingCacheNodeIdList.Add(nodeId);
                    continue;
                }

                res.Add(node);
            }

            if (missingCacheNodeIdList.Any())
            {
                // All misses are loaded in a single query. Rows come back in database order and
                // each ID matches at most once, so a duplicated missing ID yields one node.
                var missingNodes = await ListByIdsWithoutCacheAsync(applicationId, missingCacheNodeIdList);

                if (missingNodes is null || !missingNodes.Any())
                {
                    // If none of the missing IDs exist or all are soft-deleted, only the cache
                    // hits are returned and nothing new is cached.
                    return res;
                }

                // The loaded nodes are cached one by one under their per-node keys, so the next
                // call with these IDs is served from the cache.
                await SetCacheNode(applicationId, missingNodes);

                res.AddRange(missingNodes);
            }

            return res;
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            return ListByIdsAsync(applicationId, nodeIds, false);
        }

        protected virtual async Task<IEnumerable<NodeEntity>> ListByIdsWithoutCacheAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            // An empty ID list would add no ID filter below, so it gives an empty result here.
            if (!nodeIds.Any())
                return new List<NodeEntity>();

            ChangeDatabase(applicationId);

            // Reuses the general filter with only ListId set, so soft-deleted rows are excluded
            // here as well.
            var query = BuildQueryExpression(new[] { applicationId }, new FlatNodeQueryModel { ListId = nodeIds });
            return await query.ToListAsync();
        }

        public virtual async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid? actorId)
        {
            // Runs the batch path with a one-element array and no application-wide cache refresh.
            // It returns the saved entity, which for an insert is the caller's own object.
            var res = await SaveAsync(applicationId, new[] { node }, false, actorId);
            return res.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId)
        {
            return await SaveAsync(applicationId, nodes, false, actorId);
        }

        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool refreshCache, Guid? actorId)
        {
            var updated = new List<NodeEntity>();

            // Each node is either attached for insert or copied onto a tracked row. Nothing is
            // written until the single SaveChangesAsync after the loop, so the whole batch is
            // committed together.
            foreach (var node in nodes)
            {
                node.Type ??= GetDefaultNodeType(node);

                NodeEntity? existed = null;

                // An empty ID marks a new node and gets a fresh Guid. A non-empty ID that matches
                // no row of this application is inserted under the caller's ID.
                if (node.Id == Guid.Empty)
                    node.Id = Guid.NewGuid();
                else
                {
                    // The connection is switched before the lookup because the row must be read
                    // from this application's database.
                    ChangeDatabase(applicationId);
                    // The lookup uses the ID within this application, with tracking and no IsDeleted
                    // filter. A soft-deleted row is therefore updated too, and copying IsDeleted
                    // below can restore it.
                    existed = await _dbContext.NodeEntities.Where(x => x.Id == node.Id && x.ApplicationId == applicationId).FirstOrDefaultAsync();
                }

                // applicationId
                node.ApplicationId = applicationId;


                // Build node code, except for an update with a null code, which keeps the stored one
                if (existed is null || node.Code != null)
                    BuildNodeCode(node);

                // The update copies almost every field from the input, nulls included. ParentId,
                // Name and Code are the exceptions: they change only when the input supplies a new
                // value, so a null there keeps the stored one.
                if (existed is not null)
                {
                    #region "update"

                    existed.ApplicationId = applicationId;
                    existed.LanguageCode = node.LanguageCode;
                    existed.NodeTypeObj = node.NodeTypeObj;
                    existed.StatusObj = node.StatusObj;
                    existed.Type = node.Type;
                    existed.Description = node.Description;
                    existed.SortOrder = node.SortOrder;

                    // paths
                    existed.CompletePath = node.CompletePath;
                    existed.CompleteCode = node.CompleteCode;
                    existed.CompleteName = node.CompleteName;

                    // image
                    existed.ImageUrl = node.ImageUrl;

                    // mapping
                    existed.MappedId = node.MappedId;
                    existed.MappedPath = node.MappedPath;

                    // keywords
                    existed.Keywords = node.Keywords;

                    // parent
                    if (node.ParentId.HasValue && node.ParentId != existed.ParentId)
                    {
                        existed.ParentId = node.ParentId;
                    }

                    // name
                    if (node.Name != null && !node.Name.Equals(existed.Name))
                    {
                        existed.Name = node.Name;
                    }

                    // code
                    if (node.Code != null && !node.Code.Equals(existed.Code))
                        existed.Code = node.Code;

                    // object references
                    existed.ObjectId = node.ObjectId;
                    existed.ObjectType = node.ObjectType;
                    existed.MetaContentType = node.MetaContentType;
                    existed.MetadataJson = node.MetadataJson;

                    // owner
                    existed.OwnerId = node.OwnerId;
                    // The caller's owner wins. When it is null, the acting user becomes the owner.
                    // For example, an input with no owner saved by actor A ends up owned by A.
                    if (existed.OwnerId == null)
                        existed.OwnerId = actorId;

                    existed.IsDeleted = node.IsDeleted;
                    existed.IsPublish = node.IsPublish;
                    existed.PublishOnDate = node.PublishOnDate;
                    existed.PublishStartDate = node.PublishStartDate;
                    existed.PublishEndDate = node.PublishEndDate;
                    existed.IsSearchable = node.IsSearchable;

                    // relations
                    existed.RelatedBaseCategory = node.RelatedBaseCategory;
                    existed.RelatedFondId = node.RelatedFondId;
                    existed.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                    existed.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                    existed.RelatedRecordId = node.RelatedRecordId;
                    existed.RelatedProjectId = node.RelatedProjectId;
                    existed.RelatedTaskId = node.RelatedTaskId;
                    existed.RelatedRespartnerId = node.RelatedRespartnerId;
                    existed.RelatedObject1 = node.RelatedObject1;
                    existed.RelatedObject1Type = node.RelatedObject1Type;
                    existed.RelatedObject2 = node.RelatedObject2;
                    existed.RelatedObject2Type = node.RelatedObject2Type;
                    existed.RelatedFileId = node.RelatedFileId;
                    existed.RelatedObjectIds = node.RelatedObjectIds;
                    existed.RelatedObjsJson = node.RelatedObjsJson;
                    // workflow
                    existed.WorkflowStatus = node.WorkflowStatus;
                    existed.WorkflowState = node.WorkflowState;

                    // content
                    existed.Content = node.Content;

                    // metadata and labels
                    existed.MetadataObj = node.MetadataObj;
                    existed.FileMetadataObject = node.FileMetadataObject;
                    existed.MetadataContentObj = node.MetadataContentObj;
                    existed.LabelsObjs = node.LabelsObjs;

                    existed.ACLObject = node.ACLObject;

                    // last modified by
                    if (actorId.HasValue)
                        existed.LastModifiedByUserId = actorId;

                    // The modified time is always set to now on update. The created fields are
                    // left unchanged.
                    existed.LastModifiedOnDate = DateTime.UtcNow;

                    _dbContext.NodeEntities.Update(existed);
                    updated.Add(existed);
                    #endregion
                }
                else
                {
                    #region "insert"

                    // The caller's object is tracked and inserted directly, so its generated ID
                    // and filled-in dates are visible to the caller afterwards.
                    var entity = node;

                    entity.Code = node.Code;

                    // owner
                    if (entity.OwnerId == null)
                        entity.OwnerId = actorId;

                    // created by
                    if (actorId.HasValue)
                        entity.CreatedByUserId = actorId;

                    // created date
                    if (node.CreatedOnDate != null && node.CreatedOnDate.Value.Year > 1900)
                        entity.CreatedOnDate = node.CreatedOnDate;
                    else
                        entity.CreatedOnDate = DateTime.UtcNow;

                    // last modified date
                    if (node.LastModifiedOnDate != null && node.LastModifiedOnDate.Value.Year > 1900)
                        entity.LastModifiedOnDate = node.LastModifiedOnDate;
                    else
                        entity.LastModifiedOnDate = DateTime.UtcNow;

                    // last modified by
                    if (actorId.HasValue)
                        entity.LastModifiedByUserId = actorId;

                    _dbContext.NodeEntities.Add(entity);
                    updated.Add(entity);

                    #endregion
                }
            }

            // The connection is switched again before committing, because an all-insert batch
            // never switched it in the loop.
            ChangeDatabase(applicationId);

            // The cache is cleared only after a successful save. If SaveChangesAsync throws, the
            // method stops and cached entries stay as they were.
            await _dbContext.SaveChangesAsync();

            if (refreshCache)
            {
                // Passing refreshCache also removes the application-wide key, on top of the
                // per-type and per-node keys below.
                await InvalidCache(applicationId);
            }

            foreach (var node in updated)
            {
                await InvalidCache(applicationId, node.Type);
                await InvalidCache(applicationId, node.Id);
            }

            return updated;
        }

        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId)
        {
            ChangeDatabase(applicationId);

            // The query uses tracking, so the row can be flagged and saved through the same
            // context. A missing node or one already soft-deleted gives null.
            var exist = await _dbContext.NodeEntities.FirstOrDefaultAsync(x => x.Id == nodeId && !x.IsDeleted && x.ApplicationId == applicationId);

            if (exist is null)
            {
                return exist;
            }

            // The delete is soft: the row stays in the table and later queries hide it through the
            // IsDeleted filters.
            exist.IsDeleted = true;

            _dbContext.NodeEntities.Update(exist);

            await _dbContext.SaveChangesAsync();

            // Only the per-node key is removed here. The type and application-wide keys are left
            // as they are.
            await InvalidCache(applicationId, nodeId);

            return exist;
        }

        /// <summary>
        /// Builds a deferred query and runs nothing itself. Every filter is joined with AND, and
        /// any filter that is null or empty is skipped, so an empty model returns all non-deleted
        /// nodes of the given applications.
        /// </summary>
        public virtual IQueryable<NodeEntity> BuildQueryExpression(IEnumerable<Guid> applicationIds, FlatNodeQueryModel query)
        {
            IQueryable<NodeEntity> queryExpression = _dbContext.NodeEntities.Where(n => !n.IsDeleted);

            // A null or empty application list adds no application filter at all.
            if (applicationIds != null && applicationIds.Any())
            {
                queryExpression = queryExpression.Where(n => applicationIds.Contains(n.ApplicationId));
            }
            if (query.ListId != null && query.ListId.Any())

            {
                queryExpression = queryExpression.Where(n => query.ListId.Contains(n.Id));
            }

            // This single-ID filter is combined with ListId, so setting both returns a node only
            // if its ID is also in the list.
            if (query.Id is not null)
            {
                queryExpression = queryExpression.Where(n => n.Id == query.Id.Value);
            }

            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                // Each term matches if it appears in any of the five text columns. For example,
                // "invoice" finds a node whose Code is "invoice-2" even when its Name does not
                // contain the word.
                queryExpression = queryExpression.Where(n => n.Name.Contains(query.FullTextSearch) ||
                                            n.Code.Contains(query.FullTextSearch) ||
                                            n.Description.Contains(query.FullTextSearch) ||
                                            n.MetadataJson.Contains(query.FullTextSearch) ||
                                            n.MetadataContentJson.Contains(query.FullTextSearch)
                                            );
            }

            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                // Each term adds its own Where, so a node must match every term, though each term
                // may be found in a different column.
                foreach (var textSearch in query.ListTextSearch)
                {
                    queryExpression = queryExpression.Where(n => n.Name.Contains(textSearch) ||
                                            n.Code.Contains(textSearch) ||
                                            n.Description.Contains(textSearch) ||
                                            n.MetadataJson.Contains(textSearch) ||
                                            n.MetadataContentJson.Contains(textSearch)
                                            );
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

            if (query.IsPublish is not null)
            {
                queryExpression = queryExpression.Where(n => n.IsPublish == query.IsPublish);

            }
            if (query.IsSearchable is not null)
            {
                queryExpression = queryExpression.Where(n => n.IsSearchable == query.IsSearchable);

            }
            if (query.OwnerId is not null)
            {
                queryExpression = queryExpression.Where(n => n.OwnerId == query.OwnerId);

            }
            if (query.StatusList is not null && query.StatusList.Any())
            {

                // The status enums are converted to integers, because the stored Status column is
                // compared as an int.
                queryExpression = queryExpression.Where(n => query.StatusList.Select(x => (int)x).Contains(n.Status));

            }
            if (query.LastModifiedDateFrom is not null)
            {

                // Date bounds are inclusive on both ends.
                queryExpression = queryExpression.Where(n => n.LastModifiedOnDate >= query.LastModifiedDateFrom);

            }
            if (query.LastModifiedDateTo is not null)
            {

                queryExpression = queryExpression.Where(n => n.LastModifiedOnDate <= query.LastModifiedDateTo);

            }
            if (query.CreatedOnDateFrom is not null)
            {

                queryExpression = queryExpression.Where(n => n.CreatedOnDate >= query.CreatedOnDateFrom);

            }
            if (query.CreatedOnDateTo is not null)
            {

                queryExpression = queryExpression.Where(n => n.CreatedOnDate <= query.CreatedOnDateTo);

            }
            if (query.PublishDateFrom is not null)
            {

                // A node passes the lower publish bound if either its start or its end date is at
                // or after it. For example, with a bound of 10 May, a node published from 1 May to
                // 20 May passes on its end date.
                queryExpression = queryExpression.Where(n => n.PublishStartDate >= query.PublishDateFrom
                                             || n.PublishEndDate >= query.PublishDateFrom
                                             );

            }
            if (query.PublishDateTo is not null)
            {

                // By the same rule, a node passes the upper bound if either its start or its end
                // is at or before it, so both publish bounds together select overlapping windows
                // loosely.
                queryExpression = queryExpression.Where(n => n.PublishStartDate <= query.PublishDateTo
                                                || n.PublishEndDate <= query.PublishDateTo
                                              );

            }

            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                queryExpression = queryExpression.Where(n => query.WorkflowState.Contains(n.WorkflowState));
            }

            return queryExpression;
        }

        /// <summary>
        /// These three overloads remove cache entries at three levels: application-wide, a single
        /// node, and a single node type. SaveAsync and DeleteAsync pick the levels they need.
        /// </summary>
        public virtual async Task InvalidCache(Guid applicationId)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId);
            await _cacheService.Remove(key);
        }

        public virtual async Task InvalidCache(Guid applicationId, Guid nodeId)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, nodeId);
            await _cacheService.Remove(key);
        }

        public virtual async Task InvalidCache(Guid applicationId, string type)
        {
            var key = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, type);
            await _cacheService.Remove(key);
        }

        protected virtual string GetDefaultNodeType(NodeEntity node)
        {
            return "content-map";
        }

        /// <summary>
        /// Stores each node under the same per-node key that FindAsync and ListByIdsAsync read
        /// from.
        /// </summary>
        protected virtual async Task SetCacheNode(Guid applicationId, IEnumerable<NodeEntity> missingNodes)
        {
            foreach (var node in missingNodes)
            {
                var cacheKey = _nodeCacheKeyBuilder.BuildCacheKey(applicationId, node.Id);

                await _cacheService.Set(cacheKey, node);
            }
        }

        protected virtual void BuildNodeCode(NodeEntity node)
        {
            // A code the caller supplies is kept as it is. Only a blank or whitespace-only code is
            // replaced with one generated from the name.
            if (!string.IsNullOrWhiteSpace(node.Code))
            {
                return;
            }

            node.Code = node.Name.ToUniqueName();
        }

        /// <summary>
        /// This changes the connection of the shared context. Any query run after it goes to this
        /// application's database until another call switches it again.
        /// </summary>
        protected virtual void ChangeDatabase(Guid applicationId)
        {
            var connectionString = _dbConnectionStringResolver.GetConnectionString(applicationId);
            _dbContext.ChangeDatabaseConnection(connectionString);
        }
     

        protected virtual string BuildSortExpression(PaginationRequest queryModel)
        {
            // "-Name" is used when Sort is null, empty or whitespace. Otherwise the caller's Sort
            // is normalized through FormatSortInput before it is applied.
            var sortExpression = "-Name";

            if (!string.IsNullOrWhiteSpace(queryModel.Sort))
            {
                sortExpression = queryModel.Sort.FormatSortInput();
            }

            return sortExpression;
        }
    }
}
