using Core.Controllers.DTOs;
using Core.Database.Model;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Core.Database;

/// <summary>
/// The package and the terminals; a package's database derives from it and maps its own terminal type.
/// </summary>
public class BaseDbContext : DbContext
{
    public BaseDbContext(DbContextOptions options) : base(options)
    {
    }

    public DbSet<Package> Packages { get; set; } = null!;

    public DbSet<Terminal> Terminals { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<Terminal>(terminal =>
        {
            // Stored as JSON in one column.
            terminal.Property(t => t.Capabilities).HasConversion(
                capabilities => JsonConvert.SerializeObject(capabilities),
                json => JsonConvert.DeserializeObject<CapabilitiesDto>(json));

            terminal.OwnsOne(t => t.TerminalModel, model =>
            {
                model.Property(m => m.VendorSpecificParams).HasConversion(
                    parameters => JsonConvert.SerializeObject(parameters),
                    json => JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
            });
            terminal.Navigation(t => t.TerminalModel).IsRequired();
        });
    }
}
