// Stand-in for the maker's framework (GALREVAN.Framework): connection switching, sorting and paging helpers.
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryExtensions
    {
        public static void ChangeDatabaseConnection(this DbContext context, string connectionString)
        {
            context.Database.SetConnectionString(connectionString);
        }

        /// <summary>
        /// Orders by a sort text such as "-Name,CreatedOnDate": keys are property names, a leading
        /// '-' sorts that key descending. An empty sort leaves the query unordered.
        /// </summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string sort)
        {
            var first = true;
            foreach (var key in sort.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                var descending = key.StartsWith('-');
                var parameter = Expression.Parameter(typeof(T), "x");
                var property = Expression.Property(parameter, descending ? key[1..] : key);
                var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), property.Type }, query.Expression, Expression.Quote(Expression.Lambda(property, parameter))));
                first = false;
            }

            return query;
        }

        public static async Task<Pagination<T>> GetPagedOrderAsync<T>(this IQueryable<T> query, int page, int pageSize, string sort)
        {
            var total = await query.CountAsync();
            var items = await query.Page(page, pageSize, sort).ToListAsync();

            return new Pagination<T> { Items = items, TotalCount = total, Page = page, PageSize = pageSize };
        }

        public static async Task<IEnumerable<BaseIdEntity>> ListIdsAsync<T>(this IQueryable<T> query, int page, int pageSize, string sort)
            where T : BaseIdEntity
        {
            return await query.Page(page, pageSize, sort)
                .Select(x => new BaseIdEntity { Id = x.Id, ApplicationId = x.ApplicationId }).ToListAsync();
        }

        /// <summary>Sorts, then takes page <paramref name="page"/> (from 1) of <paramref name="pageSize"/> rows.</summary>
        private static IQueryable<T> Page<T>(this IQueryable<T> query, int page, int pageSize, string sort) =>
            query.ApplySorting(sort).Skip((page - 1) * pageSize).Take(pageSize);
    }
}
