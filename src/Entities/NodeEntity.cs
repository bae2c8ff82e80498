/*
 * Holds one node row: names and codes, type and status, path and mapping fields, links to other
 * objects, JSON and label payloads, ownership, soft-delete and publish flags, workflow fields and
 * audit stamps. Three unmapped properties present the int status and the two metadata strings as
 * an enum and JSON objects, and they convert on every get and set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Nodes;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Entities
{
    /// <summary>
    /// One flat content node. Id and ApplicationId come from BaseIdEntity; dates are stored as UTC.
    /// </summary>
    public class NodeEntity : BaseIdEntity
    {
        /// <summary>
        /// On update, a null ParentId keeps the stored parent.
        /// </summary>
        public Guid? ParentId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// On save, a blank Code is replaced by one derived from Name, so Name must be set in that
        /// case.
        /// </summary>
        public string? Code { get; set; }
        /// <summary>
        /// A null Type becomes "content" on save.
        /// </summary>
        public string? Type { get; set; }
        public string? LanguageCode { get; set; }
        public string? Description { get; set; }
        public int? SortOrder { get; set; }
        public int Status { get; set; }
        public JsonDocument? NodeTypeObj { get; set; }

        // paths
        public string? CompletePath { get; set; }
        public string? CompleteCode { get; set; }
        public string? CompleteName { get; set; }

        public string? ImageUrl { get; set; }
        public Guid? MappedId { get; set; }
        public string? MappedPath { get; set; }
        public string? Keywords { get; set; }

        // object references
        public Guid? ObjectId { get; set; }
        public string? ObjectType { get; set; }
        public string? MetaContentType { get; set; }
        /// <summary>
        /// Raw JSON text; text searches match substrings of it, so a key name can match as well as
        /// a value.
        /// </summary>
        public string? MetadataJson { get; set; }
        public string? MetadataContentJson { get; set; }
        public JsonDocument? FileMetadataObject { get; set; }
        public List<string>? LabelsObjs { get; set; }
        public JsonDocument? ACLObject { get; set; }
        public string? Content { get; set; }

        public Guid? OwnerId { get; set; }
        /// <summary>
        /// DeleteAsync sets this, and queries drop such rows, but an update copies the caller's
        /// value and can clear it.
        /// </summary>
        public bool IsDeleted { get; set; }
        public bool IsPublish { get; set; }
        public bool IsSearchable { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishEndDate { get; set; }

        // relations
        public string? RelatedBaseCategory { get; set; }
        public Guid? RelatedFondId { get; set; }
        public Guid? RelatedArchiveTypeId { get; set; }
        public Guid? RelatedRecordCollectionId { get; set; }
        public Guid? RelatedRecordId { get; set; }
        public Guid? RelatedProjectId { get; set; }
        public Guid? RelatedTaskId { get; set; }
        public Guid? RelatedRespartnerId { get; set; }
        public Guid? RelatedObject1 { get; set; }
        public string? RelatedObject1Type { get; set; }
        public Guid? RelatedObject2 { get; set; }
        public string? RelatedObject2Type { get; set; }
        public Guid? RelatedFileId { get; set; }
        public List<Guid>? RelatedObjectIds { get; set; }
        public string? RelatedObjsJson { get; set; }

        // workflow
        public string? WorkflowStatus { get; set; }
        public string? WorkflowState { get; set; }

        public Guid? CreatedByUserId { get; set; }
        /// <summary>
        /// On create, a value with year 1900 or earlier is replaced by the current UTC time; on
        /// update, the stored value is kept.
        /// </summary>
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }

        // typed views over the stored columns
        [NotMapped]
        public StatusEnum StatusObj
        {
            // The cast has no range check, so an int with no named enum member passes through
            // unchanged.
            get => (StatusEnum)Status;
            set => Status = (int)value;
        }

        [NotMapped]
        public JsonObject? MetadataObj
        {
            // Each get parses the text again, so changes to the returned object reach MetadataJson
            // only when it is assigned back. The text "null" gives null, and JSON that is not an
            // object throws.
            get => MetadataJson is null ? null : JsonNode.Parse(MetadataJson)?.AsObject();
            set => MetadataJson = value?.ToJsonString();
        }

        [NotMapped]
        public JsonObject? MetadataContentObj
        {
            get => MetadataContentJson is null ? null : JsonNode.Parse(MetadataContentJson)?.AsObject();
            set => MetadataContentJson = value?.ToJsonString();
        }
    }
}
