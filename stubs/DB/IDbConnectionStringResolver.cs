// Stand-in for the maker's framework (GALREVAN.Framework): finds each application's connection string.
using System;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.DB
{
    public interface IDbConnectionStringResolver
    {
        string GetConnectionString(Guid applicationId);
    }

    /// <summary>
    /// Reads ConnectionStrings:{applicationId} where it is set, else ConnectionStrings:Default.
    /// </summary>
    public class ConfigurationConnectionStringResolver : IDbConnectionStringResolver
    {
        private readonly IConfiguration _configuration;

        public ConfigurationConnectionStringResolver(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetConnectionString(Guid applicationId) =>
            _configuration.GetConnectionString(applicationId.ToString()) ?? _configuration.GetConnectionString("Default")!;
    }
}
