/*
 * A caller's context on in-memory SQLite: it subclasses AuditDbContext and implements
 * IAuditSourceService, as a user of the library does.
 */
using Dalrimex.Audit.Core;
using Dalrimex.Audit.DataAnnotations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Dalrimex.Audit.EntityFrameworkCore.Tests;

public enum Status
{
    Draft,
    Active
}

public class Item
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Status Status { get; set; }
    public string? Description { get; set; }
    [AuditIgnore]
    public string? Note { get; set; }
    [AuditHide("***")]
    public string? Secret { get; set; }
    public Address? Home { get; set; }
    public Address? Work { get; set; }
}

// Owned twice, so it is a shared-type entity whose key, ItemId, is a shadow property.
[Owned]
public class Address
{
    public string City { get; set; } = string.Empty;
}

public class Link
{
    public int LeftId { get; set; }
    public int RightId { get; set; }
}

public class TestContext : AuditDbContext, IAuditSourceService
{
    private readonly SqliteConnection _connection;

    public TestContext(SqliteConnection connection)
    {
        _connection = connection;
    }

    public DbSet<Item> Items => Set<Item>();
    public DbSet<Link> Links => Set<Link>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite(_connection);

    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Link>().HasKey(l => new { l.LeftId, l.RightId });

    public static TestContext Open()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var context = new TestContext(connection);
        context.Database.EnsureCreated();
        return context;
    }
}
