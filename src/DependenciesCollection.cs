/*
 * Registers an AuditDbContext subclass that also implements IAuditSourceService, so that resolving
 * IAuditSourceService gives one instance per scope. It returns the same collection, so calls can
 * be chained.
 */
using Dalrimex.Audit.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrimex.Audit.EntityFrameworkCore;

public static class DependenciesCollection
{
    /// <summary>
    /// Registers the audit source service as a scoped <see cref="IAuditSourceService"/>.
    /// this extension is use to add Dependency Injection.
    /// </summary>
    /// <param name="services"></param>
    /// <returns><see cref="IServiceCollection"/>Add Dependency Injection</returns>
    public static IServiceCollection AddAuditEntityFrameworkCore<TAuditSourceService>(this IServiceCollection services)
        where TAuditSourceService : AuditDbContext, IAuditSourceService
    {
        services.AddScoped<IAuditSourceService, TAuditSourceService>();
        return services;
    }
}
