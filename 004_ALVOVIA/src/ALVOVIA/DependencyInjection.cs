/*
 * Registers the portal's services at startup: MVC with a global exception filter, SignalR with a
 * progress notifier, cookie-backed token storage, request de-duplication on the memory cache,
 * Serilog logging, and a typed HttpClient for the backend. The API client reads the bearer token
 * through the cookie storage registered here. That storage in turn depends on the cookie service
 * and the HTTP context accessor, so these registrations only work together.
 */
using Application;
using Application.Common.Interfaces;
using Application.Services;
using Application.Storages;
using Application.Workers;
using ALVOVIA.Hubs;
using ALVOVIA.Infrastructure;
using ALVOVIA.Models;
using ALVOVIA.Services;
using ALVOVIA.Utilities;
using Microsoft.Extensions.Http.Resilience;
using Serilog;
using System.Net.Http.Headers;

namespace ALVOVIA;

public static class DependencyInjection
{
    public static IServiceCollection AddAppServices(this IServiceCollection services, IConfiguration configuration)
    {
        // MVC Controllers + Views (Razor Pages)
        services.AddControllersWithViews(options =>
        {
            // The filter is added globally, so it wraps every controller action without a
            // per-controller attribute.
            options.Filters.Add<GlobalExceptionFilter>();
        });

       
        services.AddHttpContextAccessor();

        // SignalR (bắt buộc)
        services.AddSignalR();        
        services.AddSingleton<IProgressNotifier, ProgressNotifier>();

        services.Configure<SignUnderText>(configuration.GetSection("SignUnderText"));
        services.AddMemoryCache();
        // Depends on the memory cache registered just above, so duplicate markers live only in
        // this process's memory.
        services.AddSingleton<IRequestCacheService, MemoryRequestCacheService>();
        // MemoryCache & CookieService
        services.AddSingleton<ICookieService, CookieService>();
        // This works as a singleton because the cookie service asks the accessor for the current
        // request on each call instead of holding one context.
        services.AddSingleton<IAccessTokenStorage, CookieTokenStorage>();

        // Serilog
        services.AddSerilog((sp, cfg) =>
        {
            // Events below Information are dropped before reaching either sink.
            cfg.MinimumLevel.Information()
               .Enrich.FromLogContext()
               .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

            // Files roll daily and only the latest 7 are kept. When a day's file reaches 1 GB,
            // further events that day are not written to it, because no roll-on-size option is
            // set.
            cfg.WriteTo.File(
                path: "logs/log-.txt",
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1_073_741_824,   // 1 GB
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
            );

            // Errors only, so the sink's own HTTP calls cannot loop. Its client is made here rather
            // than by the HTTP client factory, which itself needs the logger being built.
            var logClient = new HttpClient(Application.DependencyInjection.CreateProxyHandler(configuration))
            {
                BaseAddress = new Uri(configuration["ApiSettings:BaseUrl"])
            };
            cfg.WriteTo.Sink(new ApiLogSink(new ApiClient(logClient, sp.GetRequiredService<IAccessTokenStorage>()),
                configuration["ApiSettings:LogEndpoint"]), Serilog.Events.LogEventLevel.Error);

        });


        // API Client (inject vào services)
        services.AddHttpClient<IApiClient, ApiClient>(client =>
        {
            // Paths passed to ApiClient are relative, such as Common/GetSystemKey, and resolve
            // against this base. The standard resilience handler chained below adds retries,
            // circuit breaking and timeouts around every send.
            client.BaseAddress = new Uri(configuration["ApiSettings:BaseUrl"]);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        })
       .ConfigureProxy(configuration).AddStandardResilienceHandler();


        services.AddSingleton<IFileService, AlvoviaFileService>();
        // Each registration builds its own AlvoviaFileService instance, so the two interfaces do
        // not share state.
        services.AddSingleton<IAlvoviaFileService, AlvoviaFileService>();

        services.AddSingleton<ICommonService, CommonService>();
        services.AddSingleton<IIdentityService, IdentityService>();
        return services;
    }
}
