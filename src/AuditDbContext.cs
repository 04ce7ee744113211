/*
 * Records every tracked entry that is added, modified or deleted, just before it is saved, as an
 * audit event holding its state, entity type name, changed property values and primary key values,
 * then passes the batch to SavingChanges subscribers. SaveChanges and SaveChangesAsync run
 * OnSavingChanges first and then the base save, so subscribers see values before the database is
 * written. The NoAudit variants skip straight to the base save. Property values go through
 * enum-to-string conversion and the ignore and hide attributes. Key values are read by reflection
 * from the entity object, and a shadow key's from its entry.
 */
using Dalrimex.Audit.Core;
using Dalrimex.Audit.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrimex.Audit.EntityFrameworkCore
{
    public class AuditDbContext : DbContext
    {
        private readonly IAuditService _auditService;

        public event EventHandler<AuditEventArgs>? SavingChanges;

        /// <summary>
        /// Only entries in these states are audited, so Unchanged and Detached entries never
        /// produce events.
        /// </summary>
        private List<EntityState> states = new()
        {
            EntityState.Added,
            EntityState.Modified,
            EntityState.Deleted
        };

        public int SaveChangesNoAudit()
        {
            return base.SaveChanges();
        }


        public override int SaveChanges()
        {
            OnSavingChanges();
            return base.SaveChanges();
        }


        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            OnSavingChanges();
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken: cancellationToken);
        }

        public async Task<int> SaveChangesAsyncNoAudit(CancellationToken cancellationToken = default)
        {
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken: cancellationToken);
        }

        protected virtual void OnSavingChanges()
        {


            // Changes are detected first so that entities edited without change notification have
            // a current State and current IsModified flags; without this, a modified property
            // could be missed by the filters below.
            ChangeTracker.DetectChanges();
            // ToArray builds every event now, so handlers receive a fixed snapshot taken before
            // the base save runs.
            var auditEventsArgs = new AuditEventArgs(ChangeTracker.Entries()
                .Where(i => i != null)
                .Where(i => states.Contains(i.State))
                .Select(i => GetAuditEvent(i))
                .ToArray());

            // With no subscribers the events are still built and then discarded.
            if (SavingChanges != null)
            {
                SavingChanges(this, auditEventsArgs);
            }
        }

        protected AuditEvent GetAuditEvent(EntityEntry entityEntry)
        {
            return new AuditEvent
            {
                Action = entityEntry.State.ToString(),
                Model = entityEntry.Metadata.Name,
                ChangedProperties = getChangedProperties(entityEntry),
                PrimaryKeys = findPrimaryKeyValues(entityEntry)
            };
        }

        /// <summary>
        /// A Modified entry keeps only the properties flagged IsModified, while Added and Deleted
        /// entries report every property. Properties marked AuditIgnore are dropped, and AuditHide
        /// replaces both the old and the new value with its ReplaceValue.
        /// </summary>
        protected List<ChangedProperty> getChangedProperties(EntityEntry entityEntry)
        {
            var changedProperties = new List<ChangedProperty>();
            var properties = entityEntry.Properties;

            switch (entityEntry.State)
            {
                case EntityState.Modified:
                    properties = properties.Where(x => x.IsModified);
                    break;
                default:
                    break;
            };

            properties.Where(i => i.Metadata.PropertyInfo?.GetCustomAttributes(typeof(AuditIgnoreAttribute), true).Any() != true)
                .ToList()
                .ForEach(property =>
                {

                    ChangedProperty changedProperty = new ChangedProperty
                    {
                        Name = property.Metadata.Name,
                        NewData = property.CurrentValue == null ? null : getEnumStringValue(property.CurrentValue),
                        OldData = getEnumStringValue(property.OriginalValue)
                    };

                    // SingleOrDefault allows at most one AuditHide attribute on a property.
                    AuditHideAttribute auditHide = (AuditHideAttribute)property.Metadata.PropertyInfo?.GetCustomAttributes(typeof(AuditHideAttribute), true).SingleOrDefault();
                    if (auditHide != null)
                    {
                        changedProperty.NewData = auditHide.ReplaceValue;
                        changedProperty.OldData = auditHide.ReplaceValue;
                    }


                    changedProperties.Add(changedProperty);
                });
            return changedProperties;
        }

        /// <summary>
        /// Enum values become their name text, so Status.Active becomes "Active"; any other value,
        /// including null, is returned unchanged.
        /// </summary>
        private object getEnumStringValue(object value)
        {
            if (value != null)
            {
                if (value.GetType().IsEnum)
                {
                    return value.ToString();
                }
            }

            return value;
        }

        /// <summary>
        /// Maps each primary key property name to its value, so a composite key gives one pair per
        /// key part.
        /// </summary>
        private Dictionary<string, object> findPrimaryKeyValues(EntityEntry entity)
        {
            var primaryKeys = new Dictionary<string, object>();

            findPrimaryKeyProperties(entity).ToList().ForEach(property =>
            {
                primaryKeys.Add(property.Name, getPropertyValue(entity, property.Name));
            });

            return primaryKeys;
        }

        private IReadOnlyList<Microsoft.EntityFrameworkCore.Metadata.IProperty>? findPrimaryKeyProperties(EntityEntry entity)
        {
            if (entity.Entity is null) throw new ArgumentNullException(nameof(entity));

            // The base type's entity metadata is used when the model knows that type, and the
            // entity's own type otherwise, so a runtime subclass of a mapped type still finds its
            // key. A shared-type entity, such as a type owned twice, is not found by type, so the
            // entry's own metadata gives its key.
            var type = entity.Entity.GetType().BaseType;
            if (Model.FindEntityType(type) is null)
            {
                type = entity.Entity.GetType();
            }

            return (Model.FindEntityType(type) ?? entity.Metadata).FindPrimaryKey().Properties;
        }

        private object? getPropertyValue(EntityEntry entity, string property)
        {
            var type = entity.Entity.GetType().BaseType;
            if (Model.FindEntityType(type) is null)
            {
                type = entity.Entity.GetType();
            }

            // The value is read by CLR reflection on the chosen type; only a shadow key, which has
            // no CLR property, is read from the EntityEntry.
            return type.GetProperty(property)?.GetValue(entity.Entity) ?? entity.Property(property).CurrentValue;

        }
    }
}
