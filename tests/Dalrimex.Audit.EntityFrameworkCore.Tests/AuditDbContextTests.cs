/*
 * Checks AuditDbContext through TestContext on in-memory SQLite. A save raises SavingChanges once,
 * with one event for each added, modified or deleted entry, and writes the rows. The async save
 * does the same, and the NoAudit saves write without raising the event. The ignore, hide, enum and
 * null rules shape the reported properties. Registration gives one context per scope.
 */
using Dalrimex.Audit.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalrimex.Audit.EntityFrameworkCore.Tests;

public class AuditDbContextTests
{
    [Fact]
    public void SaveChanges_RaisesOneEventPerChangedEntry_ThenWrites()
    {
        using var context = TestContext.Open();
        var modified = new Item { Name = "old" };
        var deleted = new Item { Name = "gone" };
        context.Items.AddRange(modified, deleted, new Item { Name = "kept" });
        context.SaveChanges();

        modified.Name = "new";
        context.Items.Remove(deleted);
        context.Items.Add(new Item { Name = "added", Home = new Address { City = "Oslo" } });
        context.Links.Add(new Link { LeftId = 1, RightId = 2 });
        AuditEvent[] events = [];
        var itemsInHandler = -1;
        // Subscribing only after the seeding save means the handler sees just the next save.
        context.SavingChanges += (_, e) =>
        {
            events = e.AuditEvents.ToArray();
            // AsNoTracking makes this a query against the database from inside the handler, not a
            // read of tracked entities.
            itemsInHandler = context.Items.AsNoTracking().Count();
        };

        context.SaveChanges();

        // Five events: the modified item, the deleted item, the added item, its owned Home address
        // and the link. The kept item is unchanged and raises none.
        Assert.Equal(5, events.Length);
        Assert.Equal(3, itemsInHandler);
        // After the write, the deleted row is gone, the rename is stored and the added row exists.
        Assert.Equal(new[] { "added", "kept", "new" }, context.Items.AsNoTracking().Select(i => i.Name).OrderBy(n => n).ToArray());
        Assert.Equal(1, context.Links.AsNoTracking().Count());

        var modifiedEvent = Assert.Single(events, e => e.Action == "Modified");
        Assert.Equal(typeof(Item).FullName, modifiedEvent.Model);
        Assert.Equal(modified.Id, modifiedEvent.PrimaryKeys["Id"]);
        // Only Name changed, so the Modified event lists it alone and leaves the other properties
        // out.
        var name = Assert.Single(modifiedEvent.ChangedProperties);
        Assert.Equal(("Name", "old", "new"), (name.Name, name.OldData, name.NewData));

        var deletedEvent = Assert.Single(events, e => e.Action == "Deleted");
        Assert.Equal(deleted.Id, deletedEvent.PrimaryKeys["Id"]);

        var linkEvent = Assert.Single(events, e => e.Model == typeof(Link).FullName);
        Assert.Equal("Added", linkEvent.Action);
        // Link's composite key gives one PrimaryKeys entry for each key part, named by its
        // property.
        Assert.Equal(new Dictionary<string, object> { ["LeftId"] = 1, ["RightId"] = 2 }, linkEvent.PrimaryKeys);
        Assert.Contains(events, e => e.Action == "Added" && e.ChangedProperties.Any(p => p.Name == "Name" && "added".Equals(p.NewData)));

        // Home is its own owned entry with its own event. Its key, ItemId, is a shadow property
        // whose value also appears among the changed properties.
        var home = Assert.Single(events, e => e.ChangedProperties.Any(p => p.Name == "City"));
        Assert.Equal(home.ChangedProperties.Single(p => p.Name == "ItemId").NewData, home.PrimaryKeys["ItemId"]);
    }

    [Fact]
    public async Task SaveChangesAsync_RaisesEvents_ThenWrites()
    {
        using var context = TestContext.Open();
        var events = new List<AuditEvent>();
        context.SavingChanges += (_, e) => events.AddRange(e.AuditEvents);
        context.Items.Add(new Item { Name = "a" });

        await context.SaveChangesAsync();

        // Exactly one event reached the handler during the async save.
        Assert.Equal("Added", Assert.Single(events).Action);
        Assert.Equal(1, context.Items.AsNoTracking().Count());
    }

    [Fact]
    public async Task SaveChangesNoAudit_WritesWithoutEvents()
    {
        using var context = TestContext.Open();
        var raised = 0;
        context.SavingChanges += (_, _) => raised++;

        context.Items.Add(new Item { Name = "a" });
        context.SaveChangesNoAudit();
        context.Items.Add(new Item { Name = "b" });
        await context.SaveChangesAsyncNoAudit();

        // Neither NoAudit method raised the event, yet both rows were written.
        Assert.Equal(0, raised);
        Assert.Equal(2, context.Items.AsNoTracking().Count());
    }

    [Fact]
    public void PropertyRules_IgnoreHideEnumAndNull()
    {
        using var context = TestContext.Open();
        AuditEvent? audited = null;
        context.SavingChanges += (_, e) => audited = e.AuditEvents.Single();
        context.Items.Add(new Item { Name = "a", Status = Status.Active, Note = "note", Secret = "pw" });

        context.SaveChanges();

        var properties = audited!.ChangedProperties.ToDictionary(p => p.Name);
        // Note carries AuditIgnore and is absent, while Secret carries AuditHide and shows the
        // replacement text on both sides.
        Assert.False(properties.ContainsKey("Note"));
        Assert.Equal(("***", "***"), (properties["Secret"].OldData, properties["Secret"].NewData));
        // Enum values are reported by their name, not their number.
        Assert.Equal("Active", properties["Status"].NewData);
        // Description was never set, so on this added entry both its old and new value are null.
        Assert.Null(properties["Description"].NewData);
        Assert.Null(properties["Description"].OldData);
    }

    [Fact]
    public void AddAuditEntityFrameworkCore_ResolvesOneContextPerScope()
    {
        var services = new ServiceCollection();
        // This singleton connection is what TestContext's constructor receives when the provider
        // builds the context.
        services.AddSingleton(new SqliteConnection("Data Source=:memory:"));
        services.AddAuditEntityFrameworkCore<TestContext>();
        using var provider = services.BuildServiceProvider();

        using var scope = provider.CreateScope();
        using var otherScope = provider.CreateScope();
        var source = scope.ServiceProvider.GetRequiredService<IAuditSourceService>();

        Assert.IsType<TestContext>(source);
        // Within one scope the same instance comes back, while another scope gets a different one.
        Assert.Same(source, scope.ServiceProvider.GetRequiredService<IAuditSourceService>());
        Assert.NotSame(source, otherScope.ServiceProvider.GetRequiredService<IAuditSourceService>());
    }
}
