/*
 * Configures the ASP.NET Core host in two stages, with ConfigureServices running before Configure.
 * ConfigureServices registers SignalR and controller JSON handling, SPA static files, five named
 * CORS policies, IP rate limiting, JWT bearer authentication with a global authorize filter and
 * optional response compression. It also binds three configuration sections and registers the
 * application services. Configure builds the pipeline in this order: exception handler, a
 * cache-header middleware, compression, static and SPA files, routing, CORS, rate limiting,
 * authentication, authorization, then endpoints. Each endpoint group carries its own CORS policy.
 * The configuration keys UseResponseCompression, ClientAppPath and Standalone switch parts of this
 * on or off.
 */
using Peldetix.Common.Async;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.Service.Device;
using Peldetix.Service.Models;
using Peldetix.Service.Report;
using Peldetix.Service.Repository;
using Peldetix.WebUI.Server.Authentication;
using Peldetix.WebUI.Server.Configuration;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Services.Measurements;
using Peldetix.WebUI.Server.Services.Tests;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.Util.JsonConverters;
using System;
using System.IO;
using static System.Environment;
using static System.Runtime.InteropServices.OSPlatform;
using static System.Runtime.InteropServices.RuntimeInformation;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.SpaServices.AngularCli;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using AspNetCoreRateLimit;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server
{
    internal class Startup
    {
        #region Constants

        /// <summary>
        /// These names are used only within this class. The default policy applies to every
        /// request, and the others are attached to specific endpoint groups in Configure.
        /// </summary>
        private const string CorsPolicyLocalDevice = "_local_device_policy";
        private const string CorsPolicyRemote = "_remote_policy";
        private const string CorsPolicyMaster = "_master_policy";
        private const string CorsPolicyWebApi = "_webapi_policy";
        private const string CorsPolicyDefault = "_default_policy";

        #endregion

        #region Lifetime

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        #endregion

        #region Properties

        public IConfiguration Configuration { get; }

        /// <summary>
        /// Read in both ConfigureServices and Configure, and false when the key is missing. The
        /// compression services and the compression middleware are therefore added or skipped
        /// together.
        /// </summary>
        private bool UseReponseCompression
        {
            get
            {
                return Configuration.GetValue("UseResponseCompression", false);
            }
        }

        #endregion

        #region Public methods

        public void ConfigureServices(IServiceCollection services)
        {
            services
                .AddSignalR(options =>
                {
                    // The server closes a connection when it has heard nothing from the client for
                    // 60 seconds. The clients' keep-alive interval must stay shorter than this.
                    options.ClientTimeoutInterval = TimeSpan.FromSeconds(60);
                })
                .AddJsonProtocol(options =>
                {
                    // Hub payloads accept numbers sent as JSON strings and also the NaN and
                    // Infinity literals. Enums are written and read as their names rather than as
                    // integers.
                    options.PayloadSerializerOptions.NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString | System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals;
                    options.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                });

            services
                .AddControllers()
                .AddJsonOptions(options =>
                {
                    options.JsonSerializerOptions.NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString | System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals;
                    // The two double converters are added only for controllers. Hub payloads are
                    // serialized without them.
                    options.JsonSerializerOptions.Converters.Add(new NullDoubleConverter());
                    options.JsonSerializerOptions.Converters.Add(new NullableDoubleConverter());
                    options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                });

            // A path relative to the content root, used when ClientAppPath is not configured.
            var spaRootPath = Configuration.GetValue("ClientAppPath", "ClientApp/dist");
            services.AddSpaStaticFiles(configuration =>
            {
                configuration.RootPath = spaRootPath;
            });

            services.AddCors(options =>
            {
                options.AddPolicy(name: CorsPolicyRemote, policy =>
                {
                    // Allows any origin but does not allow credentials. ASP.NET Core rejects a
                    // policy that combines AllowAnyOrigin with AllowCredentials.
                    policy.AllowAnyHeader().AllowAnyOrigin();
                });

                options.AddPolicy(name: CorsPolicyLocalDevice, policy =>
                {
                    // Allows credentials only for origins that UrlHelper.IsLocalHost accepts.
                    policy.AllowAnyHeader().AllowCredentials().SetIsOriginAllowed(UrlHelper.IsLocalHost);
                });

                options.AddPolicy(name: CorsPolicyMaster, policy =>
                {
                    // A predicate that always returns true makes the response echo the requesting
                    // origin instead of "*". This is what lets credentials work with any origin.
                    policy.AllowAnyHeader().AllowCredentials().SetIsOriginAllowed(_ => true);
                });

                options.AddPolicy(name: CorsPolicyWebApi, policy =>
                {
                    // Exposing Content-Disposition lets browser script read the file name header
                    // that comes with download responses.
                    policy.AllowAnyHeader().AllowCredentials().AllowAnyMethod().WithExposedHeaders(Microsoft.Net.Http.Headers.HeaderNames.ContentDisposition).SetIsOriginAllowed(_ => true);
                });

                options.AddPolicy(name: CorsPolicyDefault, policy =>
                {
                    // Allows any method from any origin, without credentials. UseCors applies this
                    // policy to requests whose endpoint names no policy of its own.
                    policy.AllowAnyHeader().AllowAnyMethod().SetIsOriginAllowed(_ => true);
                });
            });

            // Registers the AspNetCoreRateLimit services from Configuration. The matching
            // middleware is added in Configure.
            services.AddIpRateLimiting(Configuration);

            // "Bearer" is the default authentication scheme. The handler's options are filled in
            // by the ConfigureJwtBearerOptions class registered on the next line.
            services.AddAuthentication("Bearer").AddJwtBearer();
            services.ConfigureOptions<ConfigureJwtBearerOptions>();
            services.AddAuthorization();

            if (UseReponseCompression)
            {
                services.AddResponseCompression(options =>
                {
                    options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "image/svg+xml" });
                });
            }

            services.AddMvcCore(options =>
            {
                // An AuthorizeFilter with no policy requires an authenticated user on every
                // controller action, unless the action allows anonymous access. The filter affects
                // only MVC actions and does not apply to SignalR hubs.
                options.Filters.Add(new AuthorizeFilter());
            });

            // The hosted service resolves several of the singletons below while the host is
            // starting and stopping.
            services.AddHostedService<StartupService>();
            services.Configure<FileBrowserConfig>(Configuration.GetSection("FileBrowser"));
            services.Configure<CouchDbConfig>(Configuration.GetSection("CouchDb"));
            services.Configure<AuthConfig>(Configuration.GetSection("Authentication"));
            services.AddSingleton<RepositoryCache>();
            services.AddSingleton<IRateLimiterPolicyService, RateLimiterPolicyService>();
            services.AddSingleton<IAuthService, Authentication.AuthService>();
            services.AddSingleton<IFileSystem, FileSystem>();
            services.AddSingleton<IStateService, State>();
            services.AddSingleton<DeviceLogger>();
            services.AddSingleton<DeviceControlLogger>();
            // The three forwarding registrations below all return this one instance. Registering
            // each interface directly against the class would create a separate adapter per
            // interface.
            services.AddSingleton<DeviceControlAdapter>(); // resolve single instance for multiple interfaces
            services.AddSingleton(x => x.GetRequiredService<DeviceControlAdapter>() as IDeviceControlAdapter);
            services.AddSingleton(x => x.GetRequiredService<DeviceControlAdapter>() as IMeasurementService);
            services.AddSingleton(x => x.GetRequiredService<DeviceControlAdapter>() as IDeviceInfo);
            services.AddSingleton<IAutoDetect, AutoDetect>();
            services.AddSingleton<IProfileService, ProfileService>();
            // The same forwarding pattern applies here: ISettingsService and IConfigurationService
            // share one SettingsService.
            services.AddSingleton<SettingsService>(); // resolve single instance for multiple interfaces
            services.AddSingleton(x => x.GetRequiredService<SettingsService>() as ISettingsService);
            services.AddSingleton(x => x.GetRequiredService<SettingsService>() as IConfigurationService);
            services.AddSingleton<IHubController, HubController>();
            services.AddSingleton<IFileSystemService, FileSystemService>();
            services.AddSingleton<IMaintenanceService, MaintenanceService>();
            services.AddSingleton<IPrintingService, PrintingService>();
            services.AddSingleton<IRepositoryService, RepositoryService>();
            services.AddSingleton<IAttachmentProvider, Peldetix.Service.Repository.AttachmentProvider>();
            services.AddSingleton<IReportService, ReportService>();
            services.AddSingleton<IImportExportService, ImportExportService>();
            services.AddSingleton<IMeasurementControl, MeasurementControl>();
            // StartupService also calls the static MeasurementServerFactory.Initialize, separately
            // from this registration.
            services.AddSingleton<IMeasurementFactory, MeasurementServerFactory>();
            services.AddSingleton<IRecentService, RecentService>();
            services.AddSingleton<ILicenseService, LicenseService>();
            services.AddSingleton<IUpdateLogService, UpdateLogService>();
            services.AddSingleton<ISystemService, SystemService>();
            // Transient, so each resolution creates a new MeterService. A singleton that takes it
            // in its constructor keeps that one instance for its whole lifetime.
            services.AddTransient<IMeterService, MeterService>();
        }

        public void Configure(ILogger<Startup> logger, IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The exception handler re-executes the request at the given path, with a separate
            // error path for the Development environment.
            if (env.IsDevelopment())
                app.UseExceptionHandler("/Error-local-development");
            else
                app.UseExceptionHandler("/Error");

            // Sets Cache-Control before the rest of the pipeline runs, because headers cannot
            // change once the response has started. Example: GET /api/x gets no-store. GET
            // /assets/logo.svg gets no-cache from a remote client and no header at all from
            // localhost. OPTIONS preflights skip the checks entirely.
            app.Use(async (httpContext, next) =>
            {
                // VERB check doesn't affect the platform and saves us some string comparison operations (which are slowpoke)
                if (httpContext.Request.Method != "OPTIONS")
                {
                    var path = httpContext.Request.Path;
                    if (path.StartsWithSegments("/api") || path.StartsWithSegments("/hubs"))
                        httpContext.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] = "no-store";
                    else if (path.StartsWithSegments("/assets") && !httpContext.Request.IsFromLocalhost())
                        httpContext.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] = "no-cache";
                }

                await next.Invoke();
            });

            // Placed ahead of the file middleware so that static and SPA files are compressed too.
            if (UseReponseCompression)
                app.UseResponseCompression();

            app.UseStaticFiles();

            // In development, files are not served from the SPA dist folder.
            if (!env.IsDevelopment())
                app.UseSpaStaticFiles();

            app.UseRouting();

            // UseCors sits between UseRouting and UseEndpoints. This lets the RequireCors policies
            // on endpoints take precedence over this default.
            app.UseCors(CorsPolicyDefault);        
            // A request rejected by the rate limiter is answered here and never reaches
            // authentication or authorization.
            app.UseIpRateLimiting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers().RequireCors(CorsPolicyWebApi);
                endpoints.MapHub<DeviceHub>(DeviceHub.HubPath).RequireCors(CorsPolicyLocalDevice);
                endpoints.MapHub<RemoteHub>(RemoteHub.HubPath).RequireCors(CorsPolicyRemote);
                endpoints.MapHub<MasterHub>(MasterHub.HubPath, options =>
                {
                    // 5 * 1024 * 1024 gives 5,242,880 bytes that the transport buffers before it
                    // applies backpressure to this hub's connections.
                    options.TransportMaxBufferSize = 5 * 1024 * 1024; // 5 mb
                    // A send to a client that does not complete within 30 seconds causes the
                    // connection to be closed.
                    options.TransportSendTimeout = TimeSpan.FromSeconds(30);
                    
                }).RequireCors(CorsPolicyMaster);
            });

            // The value is true when the Standalone key is missing, so the SPA fallback is on by
            // default.
            var standalone = Configuration.GetValue("Standalone", true);

            if (standalone)
            {
                // UseSpa is the last handler in the pipeline. Any request not handled above is
                // answered with the SPA's default page. The Angular CLI server is started with the
                // start-stage npm script only in the Standalone environment.
                app.UseSpa(spa =>
                {
                    // To learn more about options for serving an Angular SPA from ASP.NET Core,
                    // see https://go.microsoft.com/fwlink/?linkid=864501

                    if (env.IsEnvironment("Standalone"))
                    {
                        spa.Options.SourcePath = @"../ClientApp/drabedex-web";

                        spa.UseAngularCliServer(npmScript: "start-stage");
                    }
                });
            }
        }

        #endregion
    }
}
