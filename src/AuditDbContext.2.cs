using Dalrimex.Audit.Core;
using Dalrimex.Audit.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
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
        List<EntityState> states = new List<EntityState>() { EntityState.Deleted, EntityState.Modified, EntityState.Added };
        public event EventHandler<AuditEventArgs> SavingChanges;

        public override int SaveChanges()
        {
            OnSavingChanges();
            return base.SaveChanges();
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            OnSavingChanges();
            return await base.SaveChangesAsync(true, cancellationToken);
        }

        protected virtual void OnSavingChanges()
        {
            ChangeTracker.DetectChanges();
            var auditEventArgs = new AuditEventArgs(ChangeTracker.Entries().Where(i => i != null && states.Contains(i.State)).Select(i => GetAuditEvent(i)).ToArray());
            SavingChanges?.Invoke(this, auditEventArgs);
        }


        protected AuditEvent GetAuditEvent(EntityEntry entityEntry)
        {
            return new AuditEvent()
            {
                Action = entityEntry.State.ToString(),
                Model = entityEntry.Metadata.Name,
                ChangedProperties = getChangedProperties(entityEntry),
                PrimaryKeys = findPrimaryKeyValues(entityEntry)
            };
        }

        protected List<ChangedProperty> getChangedProperties(EntityEntry entityEntry)
        {
            var changedProperties = new List<ChangedProperty>();

            var properties = entityEntry.Properties;
            switch (entityEntry.State)
            {
                case EntityState.Modified:
                    properties = properties.Where(x => x.IsModified);
                    break;
                case EntityState.Deleted:
                    break;
                case EntityState.Detached:
                    break;
                case EntityState.Unchanged:
                    break;
                case EntityState.Added:
                    break;
                default:
                    break;
            }

            properties
                .Where(i => !i.Metadata.PropertyInfo.GetCustomAttributes(typeof(AuditIgnoreAttribute), true).Any())
                .ToList()
                .ForEach(property =>
                {
                    var entry = new ChangedProperty()
                    {
                        Name = property.Metadata.Name,
                        NewData = property.CurrentValue != null ? getEnumStringValue(property.CurrentValue) : null,
                        OldData = getEnumStringValue(property.OriginalValue)
                    };

                    var attr = (AuditHideAttribute)property.Metadata.PropertyInfo.GetCustomAttributes(typeof(AuditHideAttribute), true).SingleOrDefault();

                    if (attr != null) {
                        entry.NewData = attr.ReplaceValue;
                        entry.OldData = attr.ReplaceValue;
                    }

                    changedProperties.Add(entry);
                });


            return changedProperties;
        }

        private object getEnumStringValue(object value) => value != null && value?.GetType().IsEnum == true ? value?.ToString() : value;

        private Dictionary<string, object> findPrimaryKeyValues(EntityEntry entity)
        {
            var primaryKeys = new Dictionary<string, object>();
            findPrimaryKeyProperties(entity)
                .ToList()
                .ForEach(property => primaryKeys.Add(property.Name, getPropertyValue(entity, property.Name)));

            return primaryKeys;
        }

        private IReadOnlyList<IProperty> findPrimaryKeyProperties(EntityEntry entity)
        {
            if (entity.Entity == null) throw new ArgumentNullException(nameof(entity));
            // get mapped entity name subtracting any proxys
            Type type = entity.Entity.GetType().BaseType;
            if (Model.FindEntityType(type) == null) type = entity.Entity.GetType();

            return Model.FindEntityType(type)?.FindPrimaryKey().Properties;
        }

        private object getPropertyValue(EntityEntry entity, string property)
        {
            Type type = entity.Entity.GetType().BaseType;
            // Since type will be mapped if proxy, otherwise its itself. Set it so we can get right value
            // AKA we can't grab base type of a not proxy
            if (Model.FindEntityType(type) == null) type = entity.Entity.GetType();


            return type.GetProperty(property).GetValue(entity.Entity);
        }
    }
}
