/*
 * Starts the Blazor WebAssembly client: mounts App on the #app element, registers OIDC sign-in
 * bound from the Oidc configuration section, scoped local-storage and account services and an API
 * client, then builds the host and runs it.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using UserManagementStaticApp.Services;

namespace UserManagementStaticApp
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebAssemblyHostBuilder.CreateDefault(args);
            builder.RootComponents.Add<App>("#app");

            builder.Services.AddOidcAuthentication(options => builder.Configuration.Bind("Oidc", options.ProviderOptions));
            builder.Services.AddScoped<ILocalStorageService, LocalStorageService>();
            builder.Services.AddScoped<IAccountService, AccountService>();
            // The API client gets its own HttpClient based at the UserManagementApi configuration
            // value; if that value is missing, the Uri constructor throws when the client is first
            // resolved, not at startup.
            builder.Services.AddScoped(sp => new UserManagementApiServiceClient(new HttpClient { BaseAddress = new Uri(builder.Configuration["UserManagementApi"]) }));

            await builder.Build().RunAsync();
        }
    }
}
