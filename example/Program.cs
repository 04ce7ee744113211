// Audits an add, a modify and a delete on a SQLite file, printing each event a save hands on.
using Dalrimex.Audit.Core;
using Dalrimex.Audit.DataAnnotations;
using Dalrimex.Audit.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
// Registers ShopContext so that each scope resolves one instance of it as IAuditSourceService.
services.AddAuditEntityFrameworkCore<ShopContext>();
using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();

var source = scope.ServiceProvider.GetRequiredService<IAuditSourceService>();
// The handler runs inside each SaveChanges call, receiving every changed entry of that save.
source.SavingChanges += (_, e) =>
{
    foreach (var audit in e.AuditEvents)
    {
        Console.WriteLine($"{audit.Action} {audit.Model} [{string.Join(", ", audit.PrimaryKeys.Select(k => $"{k.Key}={k.Value}"))}]");
        foreach (var property in audit.ChangedProperties)
        {
            // Supplier never appears here, and CostPrice prints as hidden -> hidden.
            Console.WriteLine($"  {property.Name}: {property.OldData ?? "null"} -> {property.NewData ?? "null"}");
        }
    }
};

// The resolved service is the ShopContext instance itself, so this cast reaches the context the
// handler listens on.
var shop = (ShopContext)source;
// Dropping and recreating the file gives each run an empty database.
shop.Database.EnsureDeleted();
shop.Database.EnsureCreated();

var product = new Product { Name = "Lamp", Status = ProductStatus.Draft, Supplier = "Acme", CostPrice = 12.5m };
shop.Products.Add(product);
shop.SaveChanges();

product.Status = ProductStatus.OnSale;
product.CostPrice = 11m;
// This save reports a Modified event, with Status printed by enum name as Draft -> OnSale.
shop.SaveChanges();

shop.Products.Remove(product);
shop.SaveChanges();

public enum ProductStatus
{
    Draft,
    OnSale
}

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ProductStatus Status { get; set; }
    [AuditIgnore]
    public string? Supplier { get; set; }
    [AuditHide("hidden")]
    public decimal CostPrice { get; set; }
}

public class ShopContext : AuditDbContext, IAuditSourceService
{
    public DbSet<Product> Products => Set<Product>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite("Data Source=example.db");
}
