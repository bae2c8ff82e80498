/*
 * Declares node access keyed by application id: paged, counted and listed queries driven by a
 * FlatNodeQueryModel, lookups by one or many ids, saves stamped with an optional actor, soft
 * delete, and cache removal by application, node or type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities;

namespace GALREVAN.NodeMng.Business
{
    /// <summary>
    /// Reads and writes flat nodes of one application's database, with a per-node cache in front.
    /// </summary>
    public interface IFlatNodeRepository
    {
        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, FlatNodeQueryModel queryModel);
        /// <summary>
        /// In the PostgreSQL repository, the overloads that take several application ids do not
        /// switch databases, so they query whichever database the context last used.
        /// </summary>
        Task<Pagination<NodeEntity>> GetAllAsync(IEnumerable<Guid> applicationIds, FlatNodeQueryModel queryModel);
        Task<int> CountAllAsync(Guid applicationId, FlatNodeQueryModel queryModel);
        Task<int> CountAllAsync(IEnumerable<Guid> applicationIds, FlatNodeQueryModel queryModel);
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, FlatNodeQueryModel queryModel);
        /// <summary>
        /// With ignoreCache true, records are read from the database and are not cached.
        /// </summary>
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, FlatNodeQueryModel queryModel, bool ignoreCache);
        Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, FlatNodeQueryModel queryModel);
        Task<NodeEntity> FindAsync(Guid applicationId, Guid nodeId);
        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds);
        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> nodeIds, bool ignoreCache);
        Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid? actorId);
        Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId);
        /// <summary>
        /// Only refreshCache true also removes the application-wide key.
        /// </summary>
        Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool refreshCache, Guid? actorId);
        /// <summary>
        /// Returns null when no live node of that application has that id.
        /// </summary>
        Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId);
        Task InvalidCache(Guid applicationId);
        Task InvalidCache(Guid applicationId, Guid nodeId);
        Task InvalidCache(Guid applicationId, string type);
    }
}
