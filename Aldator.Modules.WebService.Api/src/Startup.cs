/*
 * Sets up the ASP.NET Core web service host in two phases. The constructor reads the deployment
 * type and identity provider from configuration. ConfigureServices then registers logging, token
 * and session stores, Identity, authentication and policies, MVC with Newtonsoft JSON, Swagger,
 * the EF Core contexts on the provider picked from the saved database file or from appsettings,
 * the service layer, the MCP server and background hosted services. Configure afterwards hooks the
 * key-exchange handler, migrates and seeds databases, and builds the middleware pipeline and
 * endpoints. The DeploymentType field is shared by both phases, while _logger is set only at the
 * start of Configure, so the helpers that log must not run before it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.IdentityModel.Tokens;
using Aldator.Modules.WebService.DataLayer;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Cors.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Authentication;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Aldator.Modules.WebService.ServiceLayer;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfIdentity;
using Aldator.Modules.WebService.ServiceLayer.Account;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System.Globalization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerUI;
using Aldator.Modules.WebService.Api.Shared.Filters;
using Swashbuckle.AspNetCore.Filters;
using Microsoft.Extensions.Configuration.UserSecrets;
using Aldator.Modules.WebService.ServiceLayer.Organization;
using Aldator.Modules.WebService.Api.Services;
using Aldator.Modules.WebService.Api.Attributes;
using System.Linq;
using Serilog;
using Aldator.Modules.WebService.ServiceLayer.Email;
using Aldator.Modules.WebService.ServiceLayer.Invitation;
using Aldator.Modules.WebService.ServiceLayer.ApiKey;
using Newtonsoft.Json.Converters;
using System.Xml.XPath;
using Aldator.Modules.WebService.Api.Filters;
using Aldator.Modules.WebService.ServiceLayer.GridWorker;
using System.Net.WebSockets;
using Aldator.Modules.WebService.ServiceLayer.AiAssistant;
using System.Security.Principal;
using Microsoft.AspNetCore.HttpOverrides;
using Aldator.Modules.WebService.ServiceLayer.DeploymentResource;
using Aldator.Modules.WebService.ServiceLayer.UiSettings;
using Aldator.Modules.WebService.ServiceLayer.Connection;
using Aldator.Modules.WebService.ServiceLayer.Module;
using Microsoft.AspNetCore.Mvc;
using Aldator.Modules.WebService.ServiceLayer.Providers;
using Swashbuckle.AspNetCore.Annotations;
using Aldator.Modules.WebService.ServiceLayer.ModuleSchema;
using Aldator.Modules.WebService.ServiceLayer.ModuleInstance;
using Aldator.Modules.WebService.ServiceLayer.SystemStatistics;
using Aldator.Modules.WebService.ServiceLayer.Widget;
using Aldator.Modules.WebService.ServiceLayer.WidgetData;
using Aldator.Modules.WebService.ServiceLayer.WidgetHistoricalData;
using Aldator.Modules.WebService.ServiceLayer.QueryHistoricalData;
using Aldator.Modules.WebService.ServiceLayer.GridLogging;
using Aldator.Modules.WebService.ServiceLayer.Query;
using Aldator.Modules.WebService.ServiceLayer.SharedData;
using Aldator.Modules.WebService.ServiceLayer.StoreChecker;
using Aldator.Modules.WebService.ServiceLayer.ConnectionStatistics;
using Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats;
using Aldator.Modules.WebService.ServiceLayer.Auth;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using System.Reflection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.IdentityModel.Logging;
using Microsoft.AspNetCore.Routing;
using Aldator.Client;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Aldator.Modules.WebService.ServiceLayer.Database;
using Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata;
using Aldator.Modules.WebService.ServiceLayer.Simulation;
using Aldator.Modules.WebService.ServiceLayer.Recording;
using Aldator.Modules.WebService.ServiceLayer.IGLiveTracking;
using Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;
using Aldator.Modules.WebService.ServiceLayer.DataExporter;
using Aldator.Modules.WebService.ServiceLayer.RulesEngine;
using Aldator.Modules.WebService.ServiceLayer.Mcp;

namespace Aldator.Modules.WebService.Api
{
    public class Startup
    {
        /// <summary>
        /// Used for the development check, for the content root that holds the database settings
        /// file, and for the application name that names the Swagger XML file.
        /// </summary>
        private readonly IWebHostEnvironment _hostingEnv;
        /// <summary>
        /// Stays null until Configure assigns it; ValidateToken, AuthenticationFailed,
        /// ConfigureCors and the seeding helpers all log through it.
        /// </summary>
        private ILogger<Startup> _logger;
        /// <summary>
        /// Set only in the constructor and read later to enable Application Insights, to seed the
        /// on-prem database and to add the B2C login link to the Swagger page.
        /// </summary>
        private DeploymentType DeploymentType;

        private IConfiguration Configuration { get; }

        /// <summary>
        /// Runs before ConfigureServices, so the deployment type is already known when services are
        /// registered.
        /// </summary>
        public Startup(IWebHostEnvironment env, IConfiguration configuration)
        {
            _hostingEnv = env;
            Configuration = configuration;
            DeploymentType = SLHelper.GetDeploymentType(Configuration);
            // The return value is discarded; ConfigureAuthentication, JwtOptionsHandler and
            // AddAuthorizationPolicies read the provider from SLHelper.IdentityServiceProvider
            // instead.
            SLHelper.GetIdentityServiceProviderType(Configuration);
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Identity model errors include personal details such as token contents only in
            // development; in other environments those details are masked.
            IdentityModelEventSource.ShowPII = _hostingEnv.IsDevelopment();
            // Serilog reads its sinks and levels from configuration, can resolve registered
            // services for them through ReadFrom.Services, and adds the properties pushed onto
            // LogContext to each event.
            services.AddSerilog((d, lc) => lc
                .ReadFrom.Configuration(Configuration)
                .ReadFrom.Services(d)
                .Enrich.FromLogContext());

            services.AddMemoryCache();

            // RSA key service (singleton)
            services.AddSingleton<IRsaKeyService, Aldator.Modules.WebService.Api.Services.RsaKeyService>();
            // Scoped means one instance per request scope, unlike the singleton stores around it,
            // whose single instance holds state shared by all requests for the app's lifetime.
            services.AddScoped<IRefreshTokenStore, Aldator.Modules.WebService.Api.Services.RefreshTokenStore>();
            services.AddSingleton<IJwtService, Aldator.Modules.WebService.ServiceLayer.Auth.JwtService>();
            services.AddSingleton<IAuthorizationCodeStore, Aldator.Modules.WebService.ServiceLayer.Auth.AuthorizationCodeStore>();
            services.AddSingleton<IIdentityClients, Aldator.Modules.WebService.ServiceLayer.Auth.InMemoryClientStore>();

            // AuthRequestStore (scoped)
            services.AddScoped<IAuthRequestStore, Aldator.Modules.WebService.ServiceLayer.Auth.AuthRequestStore>();
            // The IOpSessionStore is one singleton shared across requests, unlike the scoped
            // IAuthRequestStore just above.
            services.AddSingleton<IOpSessionStore, Aldator.Modules.WebService.ServiceLayer.Auth.OpSessionStore>();

            // Identity stores
            services.AddIdentity<AldatorUser, IdentityRole>(options =>
                {
                    // Users can sign in without having confirmed their account first.
                    options.SignIn.RequireConfirmedAccount = false;
                })
                .AddDefaultTokenProviders()
                .AddEntityFrameworkStores<AldatorIdentityDbContext>();
                
            // Must come after AddIdentity: options callbacks run in registration order, so the
            // default schemes set in ConfigureAuthentication ("Bearer", or "Dev Scheme" for the
            // dev fake) replace the defaults that Identity set.
            ConfigureAuthentication(services);
            // Adds the api.read, api.write and admin policies only for the built-in identity
            // service; other providers get no policies here.
            AddAuthorizationPolicies(services);

            if (DeploymentType == DeploymentType.Azure)
            {
                // Application Insights telemetry is registered only for Azure deployments.
                services.AddApplicationInsightsTelemetry();
            }

            /// Add MVC, Razor pages, and our service layer
            services.AddControllersWithViews(options => options.AddClaimsValueProvider())
                .AddNewtonsoftJson(options => {
                                        // Controllers and views use Newtonsoft.Json for bodies,
                                        // and with this converter enums are written and read by
                                        // member name rather than by number.
                                        options.SerializerSettings.Converters.Add(new StringEnumConverter());

                                        // Properties whose value is null are written as null
                                        // instead of being left out of the JSON.
                                        options.SerializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Include;

                                          });
            services.AddRazorPages();
            // Only registers the CORS services; the policy itself comes from ConfigureCors when
            // the pipeline is built in Configure.
            services.AddCors();

            // These settings take effect only where UseHsts runs, which is outside development;
            // IncludeSubDomains extends the header to all subdomains and Preload marks it for
            // browser preload lists.
            services.AddHsts(options =>
            {
                options.Preload = true;
                options.IncludeSubDomains = true;
            });
            // Add SWAGGER capabilities (REST API support)
            services.AddSwaggerGen(c =>
            {
                // The document name "v1" must match the "/swagger/v1/swagger.json" endpoint given
                // to the Swagger UI in Configure.
                c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Version = "2.0",
                    Title = "AldaTor Active Caching Web Service",
                    Description = "AldaTor Active Caching Web Service (ASP.NET 5.0)",
                    TermsOfService = new Uri("https://www.vendor.example/terms/"),
                    Contact = new OpenApiContact
                    {
                        Name = "AldaTor Software",
                        Url = new Uri("https://www.vendor.example"),
                        Email = "support@vendor.example"
                    }
                });
                c.EnableAnnotations();

                // The XML documentation file is expected beside the binaries, named after the
                // application with ".xml"; its comments become the operation descriptions.
                var xmlPath = $"{AppContext.BaseDirectory}{System.IO.Path.DirectorySeparatorChar}{_hostingEnv.ApplicationName}.xml";
                c.IncludeXmlComments(xmlPath);

                c.OperationFilter<GeneratePathParamsValidationFilter>();
                c.OperationFilter<AppendAuthorizeToSummaryOperationFilter>();
                c.OperationFilter<SecurityRequirementsOperationFilter>();

                // Named "oauth2" because SecurityRequirementsOperationFilter refers to that scheme
                // name by default, yet it is an API key in the Authorization header: the Swagger
                // UI sends whatever is pasted, so the user types the "bearer " prefix together
                // with the token.
                c.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme()
                {
                    Description = "Standard Authorization header using the Bearer scheme. Example: \"bearer {token}\"",
                    In = ParameterLocation.Header,
                    Name = "Authorization",
                    Type = SecuritySchemeType.ApiKey
                });

                c.OperationFilter<SwaggerExcludeClaimsFilter>(); // <-- Apply the filter globally

            }).AddSwaggerGenNewtonsoftSupport();

            /// Check the database type and configure the database accordingly: the saved database configuration (the OS settings
            /// file of the content root) decides; without that file or its DatabaseConfiguration section, DatabaseType and ConnectionStrings do.
            var dbConfigStore = new DatabaseConfigurationStore(Path.Combine(_hostingEnv.ContentRootPath,
                OperatingSystem.IsWindows() ? "appsettings.windows.json" : "appsettings.linux.json"));
            // Stays null when the settings file is missing or ReadAsync throws
            // InvalidOperationException, and then the appsettings values below decide; any other
            // exception stops startup.
            ActiveCachingDBConfig savedDbConfig = null;
            try
            {
                // Blocks on the async read because ConfigureServices is synchronous and runs
                // before the host starts.
                savedDbConfig = dbConfigStore.ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is InvalidOperationException)
            {
            }

            // DatabaseType also names the connection string, e.g. DatabaseType "sqlite" reads
            // ConnectionStrings:sqlite, while the identity database always reads
            // ConnectionStrings:IdentityDBConnection.
            var dbType = Configuration["DatabaseType"];

            var connString = Configuration.GetConnectionString(dbType);
            var identityDBConnString = Configuration.GetConnectionString("IdentityDBConnection");

            // A saved configuration overrides all three values; the provider's name becomes
            // dbType, so after lowercasing it has to equal one of the case labels below or startup
            // throws NotSupportedException.
            if (savedDbConfig != null)
            {
                // The resolver and key provider are constructed directly because the DI container
                // does not exist yet; the same types are registered as singletons further down for
                // use at run time.
                var savedConnections = savedDbConfig.ToDBConfiguration(new DatabaseConnectionStringResolver(new DatabaseEncryptionKeyProvider()));
                dbType = savedConnections.Provider.ToString();
                connString = savedConnections.ACDatabase.ConnectionString;
                identityDBConnString = savedConnections.ISDatabase.ConnectionString;
            }

            // dbType must come from either the saved file or DatabaseType, since ToLowerInvariant
            // is called on it; matching ignores case, so "SQLite" and "sqlite" pick the same
            // branch.
            switch (dbType.ToLowerInvariant())
            {
                // Three aliases select SQL Server; each context keeps its migrations in its own
                // assembly, which EF Core uses when it applies them.
                case "mssql":
                case "sqlserver":
                case "mylocaldb":
                    Console.WriteLine("Configuring database for use with MS SQL");
                    services.AddDbContext<DataContext>(options =>
                        options.UseSqlServer(
                            connString,
                            b => b.MigrationsAssembly("SqlServerMigrations")));

                    services.AddDbContext<AldatorIdentityDbContext>(options =>
                        options.UseSqlServer(
                            identityDBConnString,
                            b => b.MigrationsAssembly("IdentityService.SqlServerMigrations")));
                    break;

                // SQLite also keeps separate migration assemblies for the data and identity
                // contexts.
                case "sqlite":
                    Console.WriteLine("Configuring database for use with SQLite");
                    services.AddDbContext<DataContext>(options =>
                        options.UseSqlite(
                            connString,
                            b => b.MigrationsAssembly("SqliteMigrations")));

                    services.AddDbContext<AldatorIdentityDbContext>(options =>
                        options.UseSqlite(
                            identityDBConnString,
                            b => b.MigrationsAssembly("IdentityService.SqliteMigrations")));
                    break;
                // Both contexts name the same PostgreSQLMigrations assembly in this branch.
                case "postgres":
                case "postgresql":
                    Console.WriteLine("Configuring database for use with PostgreSQL");
                    services.AddDbContext<DataContext>(options =>
                        options.UseNpgsql(
                            connString,
                            b => b.MigrationsAssembly("PostgreSQLMigrations")));

                    services.AddDbContext<AldatorIdentityDbContext>(options =>
                        options.UseNpgsql(
                            identityDBConnString,
                            b => b.MigrationsAssembly("PostgreSQLMigrations")));
                    break;
                // connString serves as the in-memory database name, and only DataContext gets a
                // provider in this branch.
                case "inmemory":
                    Console.WriteLine("Configuring database for use with an in-memory store");
                    services.AddDbContext<DataContext>(options =>
                        options.UseInMemoryDatabase(connString));
                    break;
                default:
                    // An unknown type stops startup here, before any of the services below are
                    // registered.
                    throw new NotSupportedException("Unknown DatabaseType " + dbType + " in config file.");
            }

            // Registers IHttpClientFactory so services can obtain pooled HttpClient instances.
            services.AddHttpClient();

            // TryAdd registers only when the service type has no registration yet, so the first
            // registration wins; this is how the DevUserResolverService added in
            // ConfigureDevAuthentication takes precedence over UserResolverService further down.
            services.TryAddTransient<DeploymentService, DeploymentService>();
            services.TryAddTransient<IAccountService, AccountService>();
            services.TryAddTransient<IOrganizationService, OrganizationService>();
            services.TryAddTransient<IApiKeyService, ApiKeyService>();
            services.TryAddTransient<IAiAssistantService, AiAssistantService>();
            services.TryAddTransient<IDeploymentResourceService, DeploymentResourceService>();
            services.TryAddTransient<IUiSettingsService, UiSettingsService>();
            services.TryAddTransient<IConnectionService, ConnectionService>();
            services.TryAddTransient<IModuleService, ModuleService>();
            services.TryAddTransient<IWidgetService, WidgetService>();
            services.TryAddTransient<IQueryService, QueryService>();
            services.TryAddTransient<IConnectionStatisticsService, ConnectionStatisticsService>();
            services.TryAddTransient<IModuleOrConnectionStatsService, ModuleOrConnectionStatsService>();
            services.TryAddTransient<IPersistenceProviderService, PersistenceProviderService>();
            services.TryAddTransient<IModuleSchemaService, ModuleSchemaService>();
            // The module instance factory is scoped, one per request, while the services around it
            // are transient and created anew on each resolve.
            services.TryAddScoped<IModuleInstanceServiceFactory, ModuleInstanceServiceFactory>();
            services.TryAddTransient<ISystemStatisticsService, SystemStatisticsService>();
            services.TryAddTransient<IWidgetGridService, WidgetGridService>();
            services.TryAddTransient<IWidgetDataService, WidgetDataService>();
            services.TryAddTransient<IWidgetHistoricalDataService, WidgetHistoricalDataService>();
            services.TryAddTransient<IQueryHistoricalDataService, QueryHistoricalDataService>();
            services.TryAddTransient<IGridLogger, GridLogger>();
            services.TryAddTransient<IContinuousQueryGridService, ContinuousQueryGridService>();
            services.TryAddTransient<IContinuousQueryResultGridService, QueryResultGridService>();
            services.TryAddTransient<IConnectionMetadataService, ConnectionMetadataService>();
            services.TryAddTransient<ISharedDataService, SharedDataService>();
            // The store checker is one shared instance, and StoreCheckerInitializer runs as a
            // hosted service when the host starts.
            services.TryAddSingleton<IStoreCheckerService, StoreCheckerService>();
            services.AddHostedService<StoreCheckerInitializer>();

            /// Services of the present controllers and MCP tools
            services.TryAddTransient<IDigitalTwinMetadataService, DigitalTwinMetadataService>();
            services.TryAddTransient<ISimulationService, SimulationService>();
            services.TryAddTransient<IMessageRecordingService, MessageRecordingService>();
            services.TryAddTransient<IMessageRecordingConnectorService, MessageRecordingConnectorService>();
            services.TryAddTransient<IIGLiveTrackingService, IGLiveTrackingService>();
            // PersistenceProviderService also backs IPersistenceProviderService; as two transient
            // registrations, each interface resolves its own instance.
            services.TryAddTransient<IProviderService, PersistenceProviderService>();
            services.TryAddTransient<IContinuousMachineLearningSettingsService, ContinuousMachineLearningSettingsService>();
            services.TryAddTransient<IContinuousMachineLearningDataService, ContinuousMachineLearningDataService>();
            services.TryAddTransient<IDataExporterService, DataExporterService>();
            services.TryAddTransient<IRulesEngineService, RulesEngineService>();
            services.TryAddTransient<IMcpService, McpService>();
            // The MCP server uses HTTP transport, applies authorization filters and exposes the
            // tools of McpTools; its endpoint is mapped at "api/mcp" in Configure.
            services.AddMcpServer().WithHttpTransport().AddAuthorizationFilters().WithTools<Aldator.Modules.WebService.Api.MCP.McpTools>();

            /// Database configuration: the local copy in the OS settings file of the content root, the grid copy, their polling and key exchange
            services.TryAddSingleton(resolver => GridConnection.Connect(Configuration["Security:Authentication:DefaultAldatorConnectionString"]));
            // The same store instance read above is registered, so the running services use the
            // settings file path chosen for the OS.
            services.TryAddSingleton<IDatabaseConfigurationStore>(dbConfigStore);
            services.TryAddSingleton<IDatabaseEncryptionKeyProvider, DatabaseEncryptionKeyProvider>();
            services.TryAddSingleton<IDatabaseConnectionStringResolver, DatabaseConnectionStringResolver>();
            services.TryAddTransient<ConnectionStringValidator>();
            services.TryAddTransient<ConnectionTester>();
            services.TryAddTransient<IDatabaseConnectionService, DatabaseConnectionService>();
            services.TryAddSingleton<IDatabaseEncryptionKeyExchangeService, DatabaseEncryptionKeyExchangeService>();
            services.TryAddTransient<IDatabaseSetupService, DatabaseSetupService>();
            services.TryAddSingleton<IApplicationRestartCoordinator, ApplicationRestartCoordinator>();
            // DBConfigPollingService runs in the background for the life of the host.
            services.AddHostedService<DBConfigPollingService>();

            // The EmailNotifier section is bound as options, and the singleton below hands out its
            // Value so services can take EmailNotifierConfig directly; that value is read once, on
            // first resolve.
            services.Configure<EmailNotifierConfig>(Configuration.GetSection("EmailNotifier"));
            services.TryAddSingleton<EmailNotifierConfig>(resolver =>
                resolver.GetRequiredService<IOptions<EmailNotifierConfig>>().Value);
            services.TryAddSingleton<IEmailNotifier, EmailNotifier>();

            services.TryAddTransient<IInvitationService, InvitationService>();

            /// Grid worker service
            services.Configure<GridWorkerDispatchOptions>(Configuration.GetSection("AgentService"));
            // The AgentService section is exposed as GridWorkerDispatchOptions the same way, read
            // once on first resolve.
            services.TryAddSingleton<GridWorkerDispatchOptions>(resolver =>
                resolver.GetRequiredService<IOptions<GridWorkerDispatchOptions>>().Value);

            services.AddStaticHttpContextAccessor();
            // Has no effect when dev authentication already registered IUserResolverService, since
            // TryAdd keeps the first registration.
            services.TryAddTransient<IUserResolverService, UserResolverService>();
            services.TryAddTransient<IDeploymentAdministrationService, DeploymentAdministrationService>();

            try
            {
                // A missing key yields 0 with no exception; only a value that cannot convert to
                // int reaches the catch, which leaves ConnectTimeoutMs as it was.
                CacheFactoryOptions.ConnectTimeoutMs = Configuration.GetValue<int>("AldatorConnectTimeoutMs");
            }
            catch
            {
                Console.WriteLine("Bad/missing AldatorConnectTimeoutMs value in config.");
            }


            services.Configure<FormOptions>(o =>
            {
                // 256 × 1024 × 1024 = 268,435,456 bytes is the largest multipart body, such as a
                // file upload, that form reading accepts.
                o.MultipartBodyLengthLimit = 256 * 1024 * 1024; // 256 MB
            });

            // ValidateOnStart makes the host fail at startup rather than on first use, e.g. an
            // Interval of "00:00:00" breaks the Interval > 0 rule.
            services
                .AddOptions<RefreshTokenCleanupOptions>()
                .Bind(Configuration.GetSection("RefreshTokenCleanupOptions"))
                .ValidateDataAnnotations()
                .Validate(o => o.Interval > TimeSpan.Zero, "Interval must be > 0")
                .Validate(o => o.KeepExpiredFor > TimeSpan.Zero, "KeepExpiredFor must be > 0")
                .Validate(o => o.KeepRevokedFor > TimeSpan.Zero, "KeepRevokedFor must be > 0")
                .ValidateOnStart();

            services.AddHostedService<RefreshTokenCleanupService>();

        }

        /// <summary>
        /// Virtual, so a subclass can replace the whole authentication setup; when dev fake
        /// authentication is configured, neither the JWT nor the cookie scheme below is added.
        /// </summary>
        protected virtual void ConfigureAuthentication(IServiceCollection services)
        {
            // Dev scenario
            if (ConfigureDevAuthentication(services))
            {
                return;
            }

            // Configure JWT bearer authentication for everything else (on-prem, B2C, Azure)
            services
                .AddAuthentication(options =>
                {
                    // Requests are authenticated and challenged with the Bearer scheme unless an
                    // endpoint names another one.
                    options.DefaultAuthenticateScheme = "Bearer";
                    options.DefaultChallengeScheme = "Bearer";
                })
                .AddJwtBearer("Bearer", jwtOptions =>
                {
                    // This callback runs when the Bearer options are first created, not at
                    // registration, so JwtOptionsHandler, with its service provider build and
                    // SupportDestination assignment, runs at that point.
                    JwtOptionsHandler(services, SLHelper.IdentityServiceProvider, jwtOptions);

                    // AuthenticationFailed only logs and leaves the failed result in place, so
                    // such a request stays unauthenticated.
                    jwtOptions.Events = new JwtBearerEvents
                    {
                        OnMessageReceived = context =>
                        {
                            var token = context.Token;
                            return Task.CompletedTask;
                        },
 
                        OnAuthenticationFailed = AuthenticationFailed,
                        OnTokenValidated = context =>
                        {
                            // Runs after signature and lifetime checks have passed, adding the
                            // subject claim requirement on top of them.
                            return ValidateToken(context);
                        }
                    };
                });


            // Cookie auth for on-prem only
            if (SLHelper.IdentityServiceProvider == IdentityServiceProviderType.AldaTorIdentityService)
            {
                // Without these settings the client id "ACService" and the cookie scheme name
                // "SISAuth" are used.
                var clientId = Configuration.GetValue<string>("Security:Authentication:ClientId") ?? "ACService";
                var cookieAuthScheme = Configuration.GetValue<string>("Security:Authentication:AuthScheme") ?? "SISAuth";

                // Lookup absolute refresh token lifetime from configured clients
                var client = Configuration.GetSection("IdentityClients").GetChildren()
                    .FirstOrDefault(sec => string.Equals(sec["ClientId"], clientId, StringComparison.OrdinalIgnoreCase));

                // client is the first IdentityClients entry whose ClientId equals clientId
                // ignoring case, or null when none matches, which leads to the fallback below.
                string absoluteRefreshTokenLifetimeSec = client?["AbsoluteRefreshTokenLifetime"];

                // Fallback in case config doesn't define refresh token absolute lifetime
                if (string.IsNullOrEmpty(absoluteRefreshTokenLifetimeSec))
                {
                    absoluteRefreshTokenLifetimeSec = "86400"; // 1 day
                }

                // AddAuthentication without options adds the cookie scheme without changing the
                // defaults, so Bearer stays the default and the cookie is used only where this
                // scheme is named.
                services.AddAuthentication()
                .AddCookie(cookieAuthScheme, options =>
                    {
                        // The cookie is hidden from scripts, sent only over HTTPS and only on
                        // same-site requests, and its lifetime is counted from sign-in because
                        // sliding expiration is off.
                        options.Cookie.Name = "__AldaTor-ISAuth";
                        options.SlidingExpiration = false;
                        options.Cookie.HttpOnly = true;
                        options.Cookie.SameSite = SameSiteMode.Strict;
                        options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                        options.LoginPath = "/auth/login";  // Redirect users to login page if not authenticated
                        options.LogoutPath = "/auth/logout";  // Logout endpoint

                        // Set based on refresh token expiration value to give ample time for token refresh.
                        // But this will be longer than the access token. In that case when accessing
                        // a protected resource, the webservice will return a 401. It is the responsibility
                        // of the browser code to request a new access token and retry if additional refresh
                        // tokens are available.
                        options.ExpireTimeSpan = TimeSpan.FromSeconds(Convert.ToDouble(absoluteRefreshTokenLifetimeSec) - 60);
                    });

            }


        }

        /// <summary>
        /// Fills the Bearer options for the chosen provider and sets SLHelper.SupportDestination;
        /// any other provider type leaves the options at their defaults.
        /// </summary>
        private void JwtOptionsHandler(IServiceCollection services, IdentityServiceProviderType identityProvider, JwtBearerOptions jwtOptions)
        {

            if (identityProvider == IdentityServiceProviderType.AzureActiveDirectory)
            {
                // The authority is AuthURL, Tenant and Policy joined by slashes and followed by
                // "/v2.0/"; the handler fetches the issuer metadata and signing keys from it.
                jwtOptions.Authority = $"{Configuration["Security:Authentication:AuthURL"]}/{Configuration["Security:Authentication:Tenant"]}/{Configuration["Security:Authentication:Policy"]}/v2.0/"; // For Azure AD IdentityService
                jwtOptions.Audience = Configuration["Security:Authentication:ClientId"];
                SLHelper.SupportDestination = "AldaTor Software";

                // Audience checking is switched off, so the Audience set above is not enforced.
                jwtOptions.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateAudience = false
                };
            }
            else if (identityProvider == IdentityServiceProviderType.AldaTorIdentityService)
            {

                jwtOptions.Authority = Configuration["Security:Authentication:ValidIssuer"]; // For internal IdentityService
                jwtOptions.Audience = Configuration["Security:Authentication:Audience"]; // For internal IdentityService

                // Builds a separate provider from the registrations made so far to get
                // IRsaKeyService; the key service comes from that provider, not from the one the
                // app later runs with.
                var provider = services.BuildServiceProvider();
                var rsaKeyService = provider.GetRequiredService<IRsaKeyService>();

                // Issuer, audience, lifetime and signing key are all checked; a ClockSkew of one
                // minute means a token expiring at 12:00:00 is still accepted until 12:01:00, and
                // the key resolver ignores its arguments and always returns
                // Program.AldatorJwkFromSigningCert.
                jwtOptions.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = Configuration["Security:Authentication:ValidIssuer"],
                    ValidAudience = Configuration["Security:Authentication:Audience"],

                    IssuerSigningKey = rsaKeyService.Key, // Explicit trusted key (RSA)
                    ClockSkew = TimeSpan.FromMinutes(1), // Allowed clock skew between token issuer and this service
                    IssuerSigningKeyResolver = (t, s, k, v) => new JsonWebKey[] { Program.AldatorJwkFromSigningCert }

                };

                SLHelper.SupportDestination = "your administrator";
            }

            else if (identityProvider == IdentityServiceProviderType.AzureB2C)
            {
                jwtOptions.Authority = Configuration["Security:Authentication:AuthURL"];
                jwtOptions.Audience = Configuration["Security:Authentication:ClientId"];

                // Without a configured ValidIssuer only audience checking is turned off; with one,
                // the issuer must equal it while audience and signing key validation are turned
                // off.
                jwtOptions.TokenValidationParameters = Configuration["Security:Authentication:ValidIssuer"] == null
                ? new TokenValidationParameters
                {
                    ValidateAudience = false
                }
                : new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = false,
                    ValidIssuer = Configuration["Security:Authentication:ValidIssuer"],
                    ValidateIssuerSigningKey = false,
                };

                SLHelper.SupportDestination = "your administrator";

            }
        }

        private void AddAuthorizationPolicies(IServiceCollection services)
        {
            if (SLHelper.IdentityServiceProvider == IdentityServiceProviderType.AldaTorIdentityService)
            {
                services.AddAuthorization(options =>
                {
                    // Contains is a substring test on each scope claim value, so "api.read
                    // api.write" satisfies both scope policies, and a scope such as "api.readonly"
                    // satisfies api.read.
                    options.AddPolicy("api.read", policy =>
                    {
                        policy.RequireAssertion(context =>
                            context.User.HasClaim(c => c.Type == "scope" && c.Value.Contains("api.read")));
                    });

                    options.AddPolicy("api.write", policy =>
                    {
                        policy.RequireAssertion(context =>
                            context.User.HasClaim(c => c.Type == "scope" && c.Value.Contains("api.write")));
                    });

                    options.AddPolicy("admin", policy =>
                    {
                        // Requires the user to be in the "admin" role, as the role claims of the
                        // principal show.
                        policy.RequireRole("admin");
                    });

                });

            }
        }

        /// <summary>
        /// Returns true, with the fake scheme and user resolver registered, only when
        /// DevFakes:Auth:UserIdentity is set; otherwise it registers nothing.
        /// </summary>
        private bool ConfigureDevAuthentication(IServiceCollection services)
        {
            // Dev-fake authentication
            var devUserIdentity = Configuration["DevFakes:Auth:UserIdentity"];
            if (!string.IsNullOrWhiteSpace(devUserIdentity))
            {
                var devUserEmail = Configuration["DevFakes:Auth:UserEmail"];
                if (string.IsNullOrWhiteSpace(devUserEmail))
                {
                    // A dev identity without an email is rejected at startup.
                    throw new ApplicationException("Missing DevFakes:Auth:UserEmail config value");
                }

                Console.WriteLine("Configuring with local development authentication. NOT FOR PRODUCTION USE!");

                // The identity carries an "emails" claim, the same claim type ValidateToken looks
                // for on bearer tokens.
                var identity = new GenericIdentity(devUserIdentity);
                identity.AddClaim(new Claim("emails", devUserEmail));

                services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = "Dev Scheme";
                    options.DefaultChallengeScheme = "Dev Scheme";

                })
                .AddDevAuth(o =>
                {
                    o.Identity = identity;
                });


                // Added before the TryAddTransient of IUserResolverService in ConfigureServices,
                // so this instance is the one resolved.
                services.AddSingleton<IUserResolverService>(new DevUserResolverService(identity));
                return true;
            }

            return false;
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger, ILoggerFactory loggerFactory)
        {
            // Configure runs after ConfigureServices; from this point the helpers and event
            // handlers can log, and the database work below runs synchronously before the host
            // takes requests.
            _logger = logger;

            // Set the static logger factory. This is a terrible hack!!!
            Aldator.Client.GridConnection.SetLoggerFactory(loggerFactory);

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside development an unhandled exception is logged and answered with a 500
                // plain-text message instead of exception details.
                app.UseExceptionHandler(errorApp =>
                {
                    errorApp.Run(async context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        context.Response.ContentType = "text/plain";

                        // The feature carries the original exception; when it is missing the
                        // logger receives null.
                        var exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();

                        if (logger != null)
                        {
                            logger.LogError(exceptionHandlerPathFeature?.Error.ToString());
                        }

                        await context.Response.WriteAsync("An error has occurred. Please try the operation again in a few seconds. If this error persists, please contact AldaTor Support.");
                            
                        // This sends a bunch of padding in case a web browser waits for a minimum response before displaying a descriptive error page
                        await context.Response.WriteAsync(new string(' ', 512));
                        });
                });

                // HSTS headers are sent only outside development, using the options set in
                // ConfigureServices.
                app.UseHsts();
            }

            // Answer the database encryption key requests of the other hosts
            var keyExchangeService = app.ApplicationServices.GetRequiredService<IDatabaseEncryptionKeyExchangeService>();
            // Registers the handler that ServiceEvents passes key exchange requests to, together
            // with the service's KeyExchangeCache.
            ServiceEvents.SetSingleObjectInvokeAsyncHandler(keyExchangeService.KeyExchangeCache, keyExchangeService.SMIOperationHandler);

            // Configure database for on-prem deployments
            CheckAndConfigureDatabaseIfOnPrem(app);
            // The identity database is migrated for every deployment type, while DataContext is
            // migrated only for on-prem, inside the call above.
            Utilities.EnsureDatabaseMigration<AldatorIdentityDbContext>(app);


            // Authentication
            app.UseCookiePolicy();
            // Must come before UseStaticFiles so a request for a folder is rewritten to its
            // default file, such as index.html, which static files then serve.
            app.UseDefaultFiles();
            // Adds ".html" to a one-segment path with no slash or dot that does not start with
            // "swagger": "/login" becomes "/login.html", while "/api/x", "/app.js" and "/swagger"
            // stay unchanged.
            var options = new RewriteOptions()
                          .AddRewrite(@"^(?!swagger)([^/.]+)$", "$1.html", skipRemainingRules: true);

            app.UseRewriter(options);
            app.UseStaticFiles();
            // UseRouting comes before CORS, authentication and authorization so they see the
            // selected endpoint's metadata, and all of them come before UseEndpoints.
            app.UseRouting();
            app.UseHttpsRedirection();
            // The policy is built by ConfigureCors when this middleware is created.
            app.UseCors(builder => ConfigureCors(builder));

            app.UseAuthentication();
            app.UseAuthorization();


            // Provide REST API documentation
            var serverAddressesFeature = app.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();


            // Set by the swagger.json pre-serialize filter below, each time the document is
            // requested in an Azure deployment.
            string loginLink = string.Empty;
            app.UseSwagger(c =>
                {
                    c.RouteTemplate = "swagger/{documentName}/swagger.json";

                    c.PreSerializeFilters.Add((swaggerDoc, httpReq) =>
                    {
                        // Points the document's server at the scheme and host of the request, so
                        // calls from the UI go back to the host that served it.
                        swaggerDoc.Servers = new List<OpenApiServer> { new OpenApiServer { Url = $"{httpReq.Scheme}://{httpReq.Host.Value}" } };

                        if (DeploymentType == DeploymentType.Azure)
                        {
                            var tenant = Configuration["Security:Authentication:Tenant"];
                            var scopeRead = Configuration["Security:Authentication:ScopeRead"];
                            var scopeWrite = Configuration["Security:Authentication:ScopeWrite"];
                            var policyName = Configuration["Security:Authentication:Policy"];
                            var clientId = Configuration["Security:Authentication:ClientId"];

                            // Builds a B2C authorize URL from tenant, policy, client id and the
                            // read scope, asking for an access token directly
                            // (response_type=token) and forcing a fresh sign-in (prompt=login).
                            loginLink = string.Format(CultureInfo.InvariantCulture, $"https://vendor.b2clogin.example/" +
                                $"{tenant}/oauth2/v2.0/authorize?p={Uri.EscapeDataString(policyName)}&client_id={Uri.EscapeDataString(clientId)}" +
                                $"&redirect_uri=" + $"{httpReq.Scheme}://{httpReq.Host.Value}" +
                                $"&scope=https://{Uri.EscapeDataString($"{tenant}/{scopeRead}")}" +
                                $"&response_type=token&nonce=defaultNonce" +
                                $"&prompt=login");
                        }
                    });
                })
               .UseSwaggerUI(c =>
               {
                   // Only Azure deployments get the login link at the top of the Swagger UI.
                   if (DeploymentType == DeploymentType.Azure)
                   {
                       // Configure the Swagger UI to display a link to login if b2c

                       c.HeadContent = @"<a href=" + loginLink + ">Login to B2C</a>";
                   }
                   // Matches the RouteTemplate above with the document name "v1".
                   c.SwaggerEndpoint("/swagger/v1/swagger.json", "AldaTor Active Caching Web Service");
               });

            app.UseEndpoints(endpoints =>
            {
                // Every controller route carries the "api/" prefix: "api/Orders/List/5" maps to
                // OrdersController.List with id 5, and "api" alone to HomeController.Index.
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "api/{controller=Home}/{action=Index}/{id?}");

                // The MCP server registered in ConfigureServices answers at this path.
                endpoints.MapMcp("api/mcp");

                // Reached only when no default file matched "/" earlier; it lists the machine
                // name, the listening addresses captured at startup and the HTML-encoded request
                // URL.
                endpoints.MapGet("/", async context =>
                {
                    context.Response.ContentType = "text/html";
                    string responseStr = "<h2>Aldator.Modules.WebService.Api: " + Environment.MachineName + "</h2>";
                    if (serverAddressesFeature != null)
                    {
                        responseStr += "<p>Listening on the following addresses: " + string.Join(", ", serverAddressesFeature.Addresses) + "</p>";
                    }
                    responseStr += "<p>Request URL: " + System.Net.WebUtility.HtmlEncode(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(context.Request)) + "<p>";
                    await context.Response.WriteAsync(responseStr);
                });
            });

            // Runs last, after the pipeline is built, and acts only for SQLite, in-memory or
            // "mylocaldb".
            SetupDevDatabase(app);
        }

        /// <summary>
        /// For on-prem only: migrates DataContext, then looks up the built-in admin and, when it is
        /// missing, creates it with its organization and the default deployment connection string.
        /// </summary>
        private void CheckAndConfigureDatabaseIfOnPrem(IApplicationBuilder app)
        {
            if (DeploymentType == DeploymentType.OnPrem)
            {
                // Migrate the database to the latest version
                Utilities.EnsureDatabaseMigration<DataContext>(app);


                /// Add builtin administrator account and configure connection string for On-prem deployment

                using (var serviceScope = app.ApplicationServices.CreateScope())
                {

                    var dataContext = serviceScope.ServiceProvider.GetService<DataContext>();
                    var onPremAdminUserName = Configuration["Security:Authentication:OnPremAdminUserName"] ?? "admin@localhost.net";
                    var onPremOrgName = Configuration["Security:Authentication:OnPremOrganizationName"] ?? "On-Premises Organization";

                    var accountSvc = new AccountService(dataContext);
                    try
                    {
                        // GetAccountDetails throwing AuthenticationException is what marks a
                        // missing admin account and leads to the catch block below.
                        AccountDetails acct = accountSvc.GetAccountDetails(onPremAdminUserName);

                        // Ensure that the organization name of the builtin account matches the config file
                        var theOrg = accountSvc.GetDefaultOrganization(onPremAdminUserName);
                        // Compared ignoring case, so "on-premises organization" against the
                        // default "On-Premises Organization" leaves the name alone.
                        if (!onPremOrgName.Equals(theOrg.OrgName, StringComparison.OrdinalIgnoreCase))
                        {
                            theOrg.OrgName = onPremOrgName;
                        }
                    }
                    catch (AuthenticationException)
                    {
                        // No administrator user account. Add the default.

                        try
                        {
                            accountSvc.AddNewAccount(new AccountDetails
                            {
                                Name = onPremAdminUserName,
                                DisplayName = "Built-In Administrator",
                                ResourceTier = AccountTier.NotApplicable,
                                Status = ActivationStatus.Active,
                                PendingOrgInvitations = new List<string>()
                            },
                            onPremOrgName,
                            DeploymentType.OnPrem);
                        }
                        catch (DuplicateNameException ex)
                        {
                            // A duplicate name is only logged, and the connection string below is
                            // still set.
                            _logger.LogError(ex, "Could not add a new on-prem admin user (likely already added): " + onPremAdminUserName + ". Verify this account integrity in the WebService database.");
                        }

                        // Add default Aldator connection string for the default on-prem deployment
                        var aldatorConnString = Configuration["Security:Authentication:DefaultAldatorConnectionString"];

                        var depService = new DeploymentService(dataContext);

                        // Reached only on the path where the admin account was missing, so the
                        // connection string is seeded together with the account.
                        depService.SetAldatorConnectionString(onPremAdminUserName, onPremOrgName,
                            DeploymentService.OnPremDeploymentName, aldatorConnString);
                    }

                }
            }

        }

        private void SetupDevDatabase(IApplicationBuilder app)
        {
            // Reads DatabaseType from appsettings, not from the saved database file that
            // ConfigureServices prefers; it must be set, since ToLowerInvariant is called on it.
            var dbType = Configuration["DatabaseType"];


            if (dbType.ToLowerInvariant() == "sqlite" || dbType.ToLowerInvariant() == "inmemory" || dbType.ToLowerInvariant() == "mylocaldb")
            {
                using (var serviceScope = app.ApplicationServices.CreateScope())
                {
                    // For memory and SQLite database, we create the database structure at startup. For MS SQL, use the 
                    // Package Manager Console in Visual Studio to run 'update-database' to update the database structure (schema).
                    var dataContext = serviceScope.ServiceProvider.GetService<DataContext>();
                    // EnsureCreated builds the schema from the model when the database does not
                    // exist, without using migrations.
                    dataContext.Database.EnsureCreated();

                    // Check for adding mock/fake dev values to a new database
                    var devUserEmail = Configuration["DevFakes:Auth:UserEmail"];
                    // Dev seeding happens only when DevFakes:Auth:UserEmail is set, the same value
                    // dev authentication puts in the emails claim.
                    if (!string.IsNullOrWhiteSpace(devUserEmail))
                    {

                        // Add builtin administrator account for developer testing
                        try
                        {
                            var accountSvc = new AccountService(dataContext);
                            // Added without an organization name, unlike the on-prem admin; a
                            // duplicate from an earlier start is ignored.
                            accountSvc.AddNewAccount(new AccountDetails
                            {
                                Name = devUserEmail,
                                ResourceTier = AccountTier.NotApplicable,
                                Status = ActivationStatus.Active,
                                PendingOrgInvitations = new List<string>()
                            });
                        }
                        catch (DuplicateNameException)
                        {
                            // admin user could already be added
                        }

                        // Add default Aldator connection string for the default deployment
                        var aldatorConnString = Configuration["DevFakes:AldaTorGridConnection"];

                        if (!String.IsNullOrWhiteSpace(aldatorConnString))
                        {
                            _logger.LogDebug("Developer mode connection string provided for the default deployment.");
                            var depService = new DeploymentService(dataContext);

                            // Skipped when DevFakes:AldaTorGridConnection is blank; the dev email
                            // serves as both account and organization name.
                            depService.SetAldatorConnectionString(devUserEmail, devUserEmail,
                                DeploymentService.DefaultDeploymentName, aldatorConnString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Virtual so a subclass can change the policy; GetSection never returns null, so with no
        /// Security:CorsOrigins entries the array is empty and the builder comes back with no
        /// origins, allowing no cross-origin access.
        /// </summary>
        protected virtual CorsPolicyBuilder ConfigureCors(CorsPolicyBuilder builder)
        {
            // Check if the "Security:CorsOrigins" section exists
            var origins = Configuration.GetSection("Security:CorsOrigins")
                ?.GetChildren()
                ?.Select(x => x.Value)
                ?.ToArray();
            if (origins != null && origins.Length > 0)
            {
                _logger.LogInformation("CORS access permitted.");
                // Any header and method are allowed, but only from the listed origins.
                return builder.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
            }
           
            return builder; 
        }


        // This is called when an access token is received from the client
        private Task ValidateToken(TokenValidatedContext context)
        {
            // Only the first identity on the principal is examined, and the claim checks run only
            // when the principal is authenticated.
            var principal = context.Principal;

            // Get the ClaimsIdentity from the principal, there may be multiple.
            var identity = principal.Identities.FirstOrDefault();

            if (identity == null)
            {
                context.Fail("The token validation failed: no identity on principal.");
                return Task.CompletedTask;
            }

            bool authenticated = principal.Identity.IsAuthenticated;

            if (authenticated)
            {
                // Look for the email claim. If not received, log an error.
                string emailValue = identity.Claims.FirstOrDefault(x => x.Type == "emails")?.Value;

                // A missing emails claim is only logged; the token is still accepted.
                if (String.IsNullOrEmpty(emailValue))
                {
                    _logger.LogError("The token validation failed: missing emails claim.");
                }
                // Look for the subject (user ID) claim. If not received, return a fail result.
                string subjValue = principal.FindFirstValue("sub") ??
                    principal.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

                // The subject is read from "sub" or from the nameidentifier claim type, because
                // the JWT handler maps "sub" to that type on inbound tokens by default; with
                // neither, the token fails.
                if (String.IsNullOrEmpty(subjValue))
                {
                    context.Fail("The token validation failed: missing subject (sub) claim.");
                    return Task.CompletedTask;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only logs the exception message; the failure itself is left as the handler set it.
        /// </summary>
        private Task AuthenticationFailed(AuthenticationFailedContext context)
        {
            String errorMessage = "The request authentication failed: " + context.Exception.Message;

            _logger.LogError(errorMessage, context);
            return Task.CompletedTask;
        }

    }
}
