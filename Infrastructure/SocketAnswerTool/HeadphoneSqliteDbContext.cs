using Headphone.Domain.SocketAnswerTool;
using Matrix.Data.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Headphone.Infrastructure.SocketAnswerTool;

/// <summary>
/// Context for the local SQLite store; only Devices is exposed as a set here.
/// </summary>
public class HeadphoneSqliteDbContext : DbContextBase
{
    public HeadphoneSqliteDbContext(DbContextOptions options) : base(options) { }



    /// <summary>
    /// Initialised with null! because EF Core assigns the set when the context is built.
    /// </summary>
    public DbSet<Device> Devices { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // AudioCache is in the model for AudioCacheRepository, without a set of its own.
        modelBuilder.Entity<AudioCache>();
    }

}
