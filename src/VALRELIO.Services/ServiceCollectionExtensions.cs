/*
 * Registers DataService as the IDataService implementation so consumers can resolve it from a
 * dependency injection container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace VALRELIO.Services
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddDataService(this IServiceCollection services)
        {
            // Scoped lifetime gives one instance per scope, which the container disposes when that
            // scope ends.
            services.AddScoped<IDataService, DataService>();
            return services;
        }
    }
}
