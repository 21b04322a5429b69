namespace Core.Database;

/// <summary>
/// Creates the package's database context; every acquisition gets a context of its own, so callers may nest them.
/// </summary>
public abstract class BaseDbContextFactory
{
    public abstract BaseDbContext CreateDbContext();

    public Task<DbContextHolder> AcquireDbContextAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new DbContextHolder(CreateDbContext()));
    }
}

/// <summary>
/// An acquired context; disposing the holder disposes the context.
/// </summary>
public sealed class DbContextHolder : IDisposable
{
    public DbContextHolder(BaseDbContext context)
    {
        Context = context;
    }

    public BaseDbContext Context { get; }

    public void Dispose() => Context.Dispose();
}
