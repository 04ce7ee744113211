using Dalrimex.Audit.Core;
using Microsoft.Extensions.DependencyInjection;


namespace Dalrimex.Audit.EntityFrameworkCore
{
    public static class DependenciesCollection
    {
        public static IServiceCollection AddAuditEntityFrameworkCore<TAuditSourceService>(this IServiceCollection services) where TAuditSourceService : AuditDbContext, IAuditSourceService
        {
            return services.AddScoped<IAuditSourceService, TAuditSourceService>();
        }
    }
}
