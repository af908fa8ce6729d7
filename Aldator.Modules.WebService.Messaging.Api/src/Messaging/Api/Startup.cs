/*
 * Configures an ASP.NET Core web host in two phases that the runtime calls in order:
 * ConfigureServices first, then Configure. ConfigureServices registers Serilog logging, Newtonsoft
 * JSON, CORS, HSTS, Swagger generation, a DataContext whose database provider is chosen by
 * configuration, authentication options and two transient services. Configure then builds the HTTP
 * pipeline and a plain HTML home page. Configure stores its logger in _logger, which ConfigureCors
 * reads while the CORS policy is being built, so ConfigureCors relies on that assignment having
 * happened first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Aldator.Modules.WebService.Api.Shared.Filters;
using Microsoft.AspNetCore;
using System.IO;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using Serilog;
using Microsoft.IdentityModel.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Swashbuckle.AspNetCore.Filters;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.ApiKey;
using Aldator.Modules.WebService.Messaging.Api.Services;

namespace Aldator.Modules.WebService.Messaging.Api
{
   public class Startup
   {
      private readonly IWebHostEnvironment _hostingEnv;
      /// <summary>
      /// Null until Configure assigns it; only ConfigureCors reads it.
      /// </summary>
      private ILogger<Startup> _logger;

      private IConfiguration Configuration { get; }
      #region Startup Methods

      public Startup(IWebHostEnvironment env, IConfiguration configuration)
      {
         _hostingEnv = env;
         Configuration = configuration;
      }

      // This method gets called by the runtime. Use this method to add services to the container.
      public void ConfigureServices(IServiceCollection services)
      {
         // IdentityModel log messages include personal details only in the development
         // environment.
         IdentityModelEventSource.ShowPII = _hostingEnv.IsDevelopment();

         // Sinks and levels come from configuration, and sinks may resolve services from the
         // container; writeToProviders false keeps events from also going to other registered
         // logging providers.
         services.AddSerilog( (x, loggerConfiguration) => loggerConfiguration.ReadFrom.Configuration(Configuration).ReadFrom.Services(x).Enrich.FromLogContext(), writeToProviders: false);
         services.AddApplicationInsightsTelemetry();
         // Add framework services.
         services.AddControllers().AddNewtonsoftJson(options =>
         {
            // Enums are written as their names rather than numbers, and null properties are left
            // out of responses.
            options.SerializerSettings.Converters.Add(new StringEnumConverter());
            options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
         });
         // Registers only the CORS services; the origin policy itself is built in Configure
         // through ConfigureCors.
         services.AddCors();
         // These options add the preload and includeSubDomains directives to the
         // Strict-Transport-Security header, which is only sent where UseHsts runs, outside
         // development.
         services.AddHsts(options =>
         {
            options.Preload = true;
            options.IncludeSubDomains = true;
         });
         services.AddSwaggerGen(
            c =>
            {
               c.SwaggerDoc("v1", new OpenApiInfo()
               {
                  Version = "1.0.0",
                  Title = "Fabrikam Active Caching Messaging REST API",
                  Description = "Fabrikam Active Caching Messaging REST API",
                  Contact = new OpenApiContact()
                  {
                     Name = "Fabrikam Corp",
                     Url = new Uri("https://www.fabrikam.example"),
                     Email = "support@fabrikam.example"
                  },
                  TermsOfService = new Uri("https://www.fabrikam.example/terms/")
               });
               //Setup annotation for setting Swagger annotation
               c.EnableAnnotations();

               // Set the comments path for the Swagger JSON and UI.
               c.IncludeXmlComments($"{AppContext.BaseDirectory}{Path.DirectorySeparatorChar}{_hostingEnv.ApplicationName}.xml");
               c.DocumentFilter<BasePathFilter>("/api/v1");
               c.OperationFilter<GeneratePathParamsValidationFilter>();
               c.OperationFilter<AppendAuthorizeToSummaryOperationFilter>(); // Adds "(Auth)" to the summary so that you can see which endpoints have Authorization
                                                                             // or use the generic "security" side bar
               c.OperationFilter<SecurityRequirementsOperationFilter>();
               // Because the scheme type is ApiKey, the Swagger UI sends the entered text as the
               // Authorization header unchanged, so the word bearer must be typed along with the
               // token.
               c.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme()
               {
                  Description = "Standard Authorization header using the Bearer scheme. Example: \"bearer {token}\"",
                  In = ParameterLocation.Header,
                  Name = "Authorization",
                  Type = SecuritySchemeType.ApiKey
               });
            })
            .AddSwaggerGenNewtonsoftSupport();

         // One setting picks both the provider and the connection string name; for example
         // DatabaseType sqlite reads ConnectionStrings:sqlite.
         var connTypeKey = Configuration["DatabaseType"];
         var connString = Configuration.GetConnectionString(connTypeKey);
         // Matching is case-insensitive; any value outside the four cases throws at startup, so
         // the host never starts with no DataContext.
         switch (connTypeKey.ToLowerInvariant())
         {
            case "mssql":
               Console.WriteLine("Configuring database for use with MS SQL");
               // Each relational provider takes migrations from its own assembly; the context and
               // its options are scoped, giving one instance per request.
               services.AddDbContext<DataContext>(options => options.UseSqlServer(connString, b => b.MigrationsAssembly("SqlServerMigrations")),
                   ServiceLifetime.Scoped, ServiceLifetime.Scoped);
               break;
            case "sqlite":
               Console.WriteLine("Configuring database for use with SQLite");
               services.AddDbContext<DataContext>(options => options.UseSqlite(connString, b => b.MigrationsAssembly("SqliteMigrations")),
                    ServiceLifetime.Scoped, ServiceLifetime.Scoped);
               break;
            case "postgresql":
               Console.WriteLine("Configuring database for use with PostgreSQL");
               services.AddDbContext<DataContext>(options => options.UseNpgsql(connString, b => b.MigrationsAssembly("PostgreSQLMigrations")),
                    ServiceLifetime.Scoped, ServiceLifetime.Scoped);
               break;
            case "inmemory":
               Console.WriteLine("Configuring database for use with an in-memory store");
               // Here the connection string only serves as the in-memory database name, and no
               // migrations assembly is used.
               services.AddDbContext<DataContext>(options => options.UseInMemoryDatabase(connString), 
                  ServiceLifetime.Scoped, ServiceLifetime.Scoped);
               break;
            default:
               throw new NotSupportedException($"Unknown DatabaseType {connTypeKey} in config file.");
         }

         services.AddMemoryCache();

         services.Configure<AuthenticationOptions>(Configuration.GetSection("Security:Authentication"));
         // Exposes the bound options object itself as a singleton so consumers can depend on
         // AuthenticationOptions without IOptions; TryAdd keeps any earlier registration, and the
         // value is read once on first resolution.
         services.TryAddSingleton(resolver => resolver.GetRequiredService<Microsoft.Extensions.Options.IOptions<AuthenticationOptions>>().Value);

         // Transient: each resolution creates a new instance.
         services.AddTransient<IApiKeyService, ApiKeyService>();
         services.AddTransient<IMessagePosterService, MessagePosterService>();
      }

      // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
      public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger)
      {
         _logger = logger;
         // Development shows detailed error pages; every other environment sends the HSTS header
         // instead.
         if (env.IsDevelopment())
         {
            app.UseDeveloperExceptionPage();
         }
         else
         {
            app.UseHsts();
         }
         app.UseStaticFiles();

         // Routing must come before UseEndpoints, with CORS and authentication placed between them
         // so they run after an endpoint has been selected.
         app.UseRouting();

         // Get path (if any) the app is listening to for swagger URL generation
         var serverAddressesFeature = app.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();

         app.UseHttpsRedirection()
            .UseCors(builder => ConfigureCors(builder))
            .UseAuthentication()
            .UseSwagger(c =>
            {
               // Adds custom path to swagger.json generation which will no longer be in the default ".well-known" for RFC5785
               c.RouteTemplate = "swagger/{documentName}/swagger.json";
               // Set the API Base path in Swagger so that it uses the /api/v1
               c.PreSerializeFilters.Add((swaggerDoc, httpReq) =>
               {
                  const string basePath = "api/v1";
                  swaggerDoc.Servers = new List<OpenApiServer>
                  {
                        new OpenApiServer{Url = $"{httpReq.Scheme}://{httpReq.Host.Value}/{basePath}"}
                  };
               });
            })
            .UseSwaggerUI(c =>
            {
               // This path has to match the RouteTemplate above with documentName v1, or the UI
               // cannot load the document.
               c.SwaggerEndpoint("/swagger/v1/swagger.json", "Fabrikam Active Caching Messaging REST API");
            })
           .UseEndpoints(endpoints =>
           {
              endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
              // A simple default message so that its obvious on what address the service is listening to
              endpoints.MapGet("/", async context =>
              {
                 context.Response.ContentType = "text/html";
                 string homePage = $"<h2>Aldator.Modules.WebService.Messaging.Api: {Environment.MachineName}</h2>";
                 // The server may not provide the addresses feature; the address paragraph is then
                 // left out.
                 if (serverAddressesFeature != null)
                 {
                    homePage += "<p>Listening on the following addresses: " + string.Join(", ", serverAddressesFeature.Addresses) + "</p>";
                 }
                 // The request URL comes from the client, so it is HTML-encoded before being
                 // placed into the page, and characters such as < show as text.
                 homePage += "<p>Request URL: " + System.Net.WebUtility.HtmlEncode(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(context.Request)) + "<p>";

                 await context.Response.WriteAsync(homePage);
              });
           });
      }

      #endregion
      /// <summary>
      /// Being protected virtual, a subclass can replace the policy. With no configured origins the
      /// builder is returned unchanged and no cross-origin access is granted.
      /// </summary>
      protected virtual CorsPolicyBuilder ConfigureCors(CorsPolicyBuilder builder)
      {
         // Each child of Security:CorsOrigins contributes one origin value; two child entries give
         // an array of two origins.
         var allowedOrigins = Configuration.GetSection("Security:CorsOrigins")?.GetChildren()?.Select(x => x.Value)?.ToArray();
         // The pattern requires a non-null array with at least one entry; only then are all
         // headers and methods allowed for the listed origins.
         if (allowedOrigins is { Length: >0 })
         {
            _logger.LogInformation("CORS access permitted.");
            return builder.WithOrigins(allowedOrigins).AllowAnyHeader().AllowAnyMethod();
         }
         return builder;
      }
    }
}
