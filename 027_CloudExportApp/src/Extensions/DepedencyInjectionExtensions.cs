using CloudExport.App.Mapping;
using CloudExport.Common.ApiClients;
using Duende.AccessTokenManagement;
using Polly;

namespace CloudExport.App.Extensions
{
    public static class DepedencyInjectionExtensions
    {
        /// <summary>
        /// Mapster mapper with the maps (IRegister) of this assembly
        /// </summary>
        public static IServiceCollection AddMappings(this IServiceCollection services)
        {
            services.AddSingleton(MappingConfiguration.CreateMapper());
            return services;
        }

        /// <summary>
        /// DMS cloud and auth API clients. Their calls carry a client-credentials token of the client
        /// DmsAuthClientConfiguration:Authentication:ClientId; addresses from DmsCloudApi:BaseUrl and DmsAuthApi:BaseUrl.
        /// </summary>
        public static IServiceCollection AddApiClients(this IServiceCollection services, IConfiguration configuration)
        {
            var authentication = configuration.GetSection("DmsAuthClientConfiguration:Authentication");
            var clientName = authentication["ClientId"];

            services.AddDistributedMemoryCache();
            services.AddClientCredentialsTokenManagement()
                .AddClient(clientName, client =>
                {
                    client.TokenEndpoint = authentication["TokenEndpoint"];
                    client.ClientId = authentication["ClientId"];
                    client.ClientSecret = authentication["ClientSecret"];
                    client.Scope = authentication["Scope"];
                });

            var cloudUrl = new Uri(configuration["DmsCloudApi:BaseUrl"]);
            var authUrl = new Uri(configuration["DmsAuthApi:BaseUrl"]);
            // the export's client repeats a call that fails for a passing reason (network, 5xx, 408) three times; the catalog's does not
            services.AddHttpClient<IDmsCloudApiClient, DmsCloudApiClient>(client => client.BaseAddress = cloudUrl)
                .AddClientCredentialsTokenHandler(clientName)
                .AddTransientHttpErrorPolicy(policy => policy.WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(attempt)));
            services.AddHttpClient<IDmsCloudApiClientNoRetry, DmsCloudApiClient>(client => client.BaseAddress = cloudUrl)
                .AddClientCredentialsTokenHandler(clientName);
            services.AddHttpClient<IDmsAuthApiClient, DmsAuthApiClient>(client => client.BaseAddress = authUrl)
                .AddClientCredentialsTokenHandler(clientName);
            return services;
        }
    }
}
