using System;

namespace GALREVAN.FileManagementService.Common
{
    /// <summary>
    /// Cache keys for nodes at three levels: a whole application, one node, and one node type.
    /// </summary>
    public interface INodeCacheKeyBuilder
    {
        string BuildCacheKey(Guid applicationId);
        string BuildCacheKey(Guid applicationId, Guid nodeId);
        string BuildCacheKey(Guid applicationId, string type);
    }

    public class NodeCacheKeyBuilder : INodeCacheKeyBuilder
    {
        public string BuildCacheKey(Guid applicationId) => $"flatnode:{applicationId}";

        public string BuildCacheKey(Guid applicationId, Guid nodeId) => $"flatnode:{applicationId}:id:{nodeId}";

        public string BuildCacheKey(Guid applicationId, string type) => $"flatnode:{applicationId}:type:{type}";
    }
}
