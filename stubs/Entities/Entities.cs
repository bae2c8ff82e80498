// Stand-in for the maker's framework (GALREVAN.Framework): the shared entity types the repository uses.
using System;
using System.Collections.Generic;

namespace GALREVAN.Framework.Entities
{
    public class BaseIdEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
    }

    public class Pagination<T>
    {
        public IEnumerable<T> Items { get; set; } = new List<T>();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Enums
{
    public enum StatusEnum
    {
        Draft = 0,
        Active = 1,
        Inactive = 2
    }
}
