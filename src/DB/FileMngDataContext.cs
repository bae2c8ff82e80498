using GALREVAN.FileManagementService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.DB
{
    /// <summary>
    /// The nodes' Entity Framework context on Npgsql. The schema is this model, created with
    /// Database.EnsureCreated in each application's database.
    /// </summary>
    public class FileMngDataContext : DbContext
    {
        public FileMngDataContext(DbContextOptions<FileMngDataContext> options) : base(options)
        {
        }

        public DbSet<NodeEntity> NodeEntities => Set<NodeEntity>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<NodeEntity>().ToTable("Nodes");
        }
    }
}
