using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.DB.SeedWork;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.DB;

/// <summary>The file-management database; its options (provider, connection) come from the host.</summary>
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

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<NodeUserEntity>().HasKey(x => new { x.UserId, x.ApplicationId });
    }
}
