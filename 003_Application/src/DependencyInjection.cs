/*
 * Registers the signing pipeline's services and its three hosted workers, binds the "SignConfig"
 * section to SignOffsetOptions, and adds an HttpClient extension that picks a proxy from
 * "ProxySettings". Every pipeline service is a singleton. The download, sign and upload workers
 * therefore share one JobManager, PauseCoordinator and ProgressTracker, and that shared JobManager
 * is how documents pass from one worker to the next.
 */
using Application.Common.Utilities;
using Application.Services;
using Application.Storages;
using Application.Workers;
using Core.Interfaces;
using Core.Services;
using iText.Signatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Application
{
    public static class DependencyInjection
    {
        public static IServiceCollection AddApplicationServices(this IServiceCollection services,
            IConfiguration configuration)
        {
            services.Configure<SignOffsetOptions>(configuration.GetSection("SignConfig"));
            services.AddSingleton<ITSAClient, TsaClient>();
            services.AddSingleton<IPkcs11Service, Pkcs11Service>();
            services.AddSingleton<IPdfSigner, Signer>();
            services.AddSingleton<IPauseCoordinator, PauseCoordinator>();
            services.AddSingleton<IProgressTracker, ProgressTracker>();
            services.AddSingleton<IJobManager, JobManager>();
            services.AddSingleton<ISignSessionStore, SignSessionStore>();
            services.AddSingleton<IUsbPinStorage, MemoryUsbPinStorage>();
            // SignRequestBuilder is a singleton, so SignWorker configures the same builder
            // instance again for every job.
            services.AddSingleton<SignRequestBuilder>();
            services.AddHostedService<UploadWorker>();
            services.AddHostedService<DownloadFileWorker>();
            services.AddHostedService<SignWorker>();
            return services;
        }

        public static IHttpClientBuilder ConfigureProxy(this IHttpClientBuilder builder,
            IConfiguration config)
        {
            // The factory runs each time a primary handler is created, so the proxy settings are
            // read again then rather than once at startup.
            builder.ConfigurePrimaryHttpMessageHandler(() => CreateProxyHandler(config));

            return builder;
        }

        /// <summary>
        /// Builds a handler whose proxy follows "ProxySettings"; also used where a client is made
        /// outside the HTTP client factory.
        /// </summary>
        public static HttpClientHandler CreateProxyHandler(IConfiguration config)
        {
            {
                var section = config.GetSection("ProxySettings");
                // A missing Mode becomes "None" and falls to the default branch. The match is
                // case-sensitive, so a value such as "system" also disables the proxy.
                var mode = section.GetValue<string>("Mode") ?? "None";

                var handler = new HttpClientHandler();

                switch (mode)
                {
                    case "System":
                        handler.UseProxy = true;
                        // "System" uses the process-wide default proxy and authenticates with the
                        // current user's credentials.
                        handler.Proxy = System.Net.WebRequest.DefaultWebProxy;
                        handler.UseDefaultCredentials = true;
                        break;

                    case "Custom":
                        var address = section["Address"];
                        var username = section["Username"];
                        var password = section["Password"];

                        // For "Custom" with an empty Address, the handler keeps its default proxy
                        // settings.
                        if (!string.IsNullOrEmpty(address))
                        {
                            // The second argument makes local addresses bypass the proxy.
                            var proxy = new System.Net.WebProxy(address, true);
                            if (!string.IsNullOrEmpty(username))
                            {
                                // Credentials are set only when a username is given. The password
                                // may be null.
                                proxy.Credentials = new System.Net.NetworkCredential(username, password);
                            }

                            handler.Proxy = proxy;
                            handler.UseProxy = true;
                        }
                        break;

                    default:
                        handler.UseProxy = false;
                        break;
                }

                return handler;
            }
        }
    }
}
