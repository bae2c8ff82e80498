/*
 * Carries the paging and sort fields inherited from PaginationRequest, plus filters that the
 * repository combines with AND.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Models
{
    /// <summary>
    /// Paging, sort and filters for node queries; a null or empty filter is not applied.
    /// </summary>
    public class FlatNodeQueryModel : PaginationRequest
    {
        public IEnumerable<Guid>? ListId { get; set; }
        public Guid? Id { get; set; }
        /// <summary>
        /// One term, matched as a substring in any of five text columns.
        /// </summary>
        public string? FullTextSearch { get; set; }
        /// <summary>
        /// Every term must match, each in any of those columns.
        /// </summary>
        public List<string>? ListTextSearch { get; set; }
        public List<string>? Codes { get; set; }
        public List<string>? Types { get; set; }
        public bool? IsPublish { get; set; }
        public bool? IsSearchable { get; set; }
        public Guid? OwnerId { get; set; }
        public List<StatusEnum>? StatusList { get; set; }
        public DateTime? LastModifiedDateFrom { get; set; }
        public DateTime? LastModifiedDateTo { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }
        /// <summary>
        /// Loose range: a row passes if either its start date or its end date lies on the right
        /// side.
        /// </summary>
        public DateTime? PublishDateFrom { get; set; }
        public DateTime? PublishDateTo { get; set; }
        public List<string>? WorkflowState { get; set; }
    }
}
