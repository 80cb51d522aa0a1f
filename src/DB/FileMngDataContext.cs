using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.DB.SeedWork;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.DB;

/// <summary>
/// The file-management database; its options (provider, connection) come from the host. Tables are
/// named after the sets; object-valued properties are kept in the string columns beside them.
/// </summary>
public class FileMngDataContext : DbContext, IUnitOfWork
{
    public FileMngDataContext(DbContextOptions<FileMngDataContext> options) : base(options)
    {
    }

    public DbSet<NodeEntity> NodeEntities { get; set; }

    public DbSet<MetadataEntity> MetadataEntities { get; set; }

    public DbSet<ACLItemEntity> ACLItemEntities { get; set; }

    public DbSet<WorkContentEntity> WorkContentEntities { get; set; }

    public DbSet<NodeContentEntity> NodeContentEntities { get; set; }

    public DbSet<NodeRelationsEntity> NodeRelationsEntities { get; set; }

    public DbSet<ObjectRelationEntity> ObjectRelations { get; set; }

    public DbSet<NodeUserEntity> NodeUserEntities { get; set; }

    /// <summary>Creates the tables of the model and the stored procedures of DB/Procedures.sql.</summary>
    public async Task CreateDatabaseAsync()
    {
        await Database.EnsureCreatedAsync();
        using var script = new StreamReader(typeof(FileMngDataContext).Assembly.GetManifestResourceStream("GALREVAN.FileManagementService.DB.Procedures.sql"));
        var batches = System.Text.RegularExpressions.Regex.Split(await script.ReadToEndAsync(), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline);
        foreach (var batch in batches.Where(x => x.Contains("CREATE PROCEDURE")))
        {
            await Database.ExecuteSqlRawAsync(batch);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The string columns are read through their properties, which give the JSON of the objects beside them.
        modelBuilder.UsePropertyAccessMode(PropertyAccessMode.Property);
        modelBuilder.Entity<NodeUserEntity>(entity =>
        {
            entity.HasKey(x => new { x.UserId, x.ApplicationId });
            entity.Property(x => x.UserId).HasColumnOrder(0);
            entity.Property(x => x.RootNodeIds).HasColumnOrder(1);
            entity.Property(x => x.ApplicationId).HasColumnOrder(2);
        });
    }
}
