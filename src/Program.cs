/*
 * Builds and starts the web host. Configuration can add an extra JSON file and a listen URL. The
 * method then registers the core module, SQLite-backed Identity, JWT and file download token
 * authentication, and one authorization policy per module permission. Before serving, it creates
 * the database schema if it is missing. When no user exists, it seeds the super administrator from
 * SuperAdmin:Password, and an invalid password is logged and makes Main return 1 without starting
 * the server.
 */
using System.Text;
using AutoMapper;
using EvreNia.BackgroundServices.Services;
using EvreNia.Core.Abstractions;
using EvreNia.Core.Account;
using EvreNia.Core.AuditLogging;
using EvreNia.Core.Entities;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.FileDownloadTokens;
using EvreNia.Core.Maintenance;
using EvreNia.Core.Security.Authentication;
using EvreNia.Core.User;
using EvreNia.Core.Web;
using EvreNia.Core.Web.Account;
using EvreNia.Core.Web.ApplicationStartup.Models;
using EvreNia.Core.Web.FileDownloadTokens;
using EvreNia.Core.Web.Module;
using EvreNia.Core.Web.SignalR;
using EvreNia.Core.Web.SignalR.Hubs;
using EvreNia.Core.Web.Swagger;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.FeatureManagement;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;

namespace EvreNia.Core.Web;

/// <summary>
/// Starts the service: registers the core module and its services, seeds the super administrator
/// on a new database and serves the API, the hub and the Swagger document.
/// </summary>
public class Program
{
    public static async Task<int> Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Binds configuration keys directly onto EnvironmentVariableOptions and falls back to
        // defaults when nothing binds.
        var environment = builder.Configuration.Get<EnvironmentVariableOptions>() ?? new EnvironmentVariableOptions();
        if (!string.IsNullOrEmpty(environment.APP_HOSTED_APPSETTINGS_JSON_PATH))
        {
            // The file is added after the default sources, so its values override earlier ones for
            // the same keys. A missing file is ignored.
            builder.Configuration.AddJsonFile(environment.APP_HOSTED_APPSETTINGS_JSON_PATH, optional: true);
        }
        if (!string.IsNullOrEmpty(environment.APP_HOST))
        {
            builder.WebHost.UseUrls(environment.APP_HOST);
        }

        var services = builder.Services;
        services.Configure<EnvironmentVariableOptions>(builder.Configuration);

        var profiles = new List<Profile>();
        services.AddCoreWebModule(profiles);
        // At this point profiles holds the core module's profile, added by AddCoreWebModule.
        services.AddAutoMapper(cfg => cfg.AddProfiles(profiles));

        services.AddDbContext<CoreDbContext>(o => o.UseSqlite(builder.Configuration.GetConnectionString("Default")));
        // With lowercase letters not required, the remaining Identity password defaults (at least
        // six characters, a digit, an uppercase letter and a non-alphanumeric character) are the
        // same kinds of rule that ValidatePasswordAsync checks before seeding.
        services.AddIdentityCore<ApplicationUser>(o => o.Password.RequireLowercase = false)
            .AddRoles<ApplicationRole>()
            .AddEntityFrameworkStores<CoreDbContext>()
            .AddDefaultTokenProviders();
        services.AddSingleton<IDomainSpecificDbContextFactory<ICoreDbContext>, CoreDbContextFactory>();
        services.AddScoped<IAuditLogService, AuditLogService>();
        services.AddScoped<ITokensUnitOfWork, TokensUnitOfWork>();
        services.AddScoped<IFileDownloadTokenService, FileDownloadTokenService>();
        services.AddSingleton<IOnlineUsersRepository, OnlineUsersRepository>();
        services.AddSingleton<SignalRProcessorFactory>();
        services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
        services.AddSingleton<IFileSystemRepository, FileSystemRepository>();
        services.AddSingleton<BackgroundTaskScheduler>();

        services.Configure<UserManagementOptions>(builder.Configuration.GetSection("UserManagement"));
        services.Configure<MaintenanceOptions>(builder.Configuration.GetSection("Maintenance"));
        services.AddFeatureManagement();
        services.AddHttpContextAccessor();
        services.AddSwaggerGen(c =>
        {
            c.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme
            {
                Type = SecuritySchemeType.Http,
                Scheme = "bearer",
                BearerFormat = "JWT"
            });
            c.OperationFilter<AuthorizeCheckOperationFilter>("Security");
        });

        var authentication = builder.Configuration.GetSection("Authentication");
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o =>
            {
                // Keeps JWT claim types as issued, so the "sub" claim stays named "sub" for
                // NameUserIdProvider.
                o.MapInboundClaims = false;
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = authentication["Issuer"],
                    ValidAudience = authentication["Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(authentication["Key"]!))
                };
            })
            .AddFileDownloadToken(o => o.QueryStringKey = "fileDownloadToken");

        // Every "Permission:<name>" policy of the registered modules holds a requirement named
        // <name>, which the permission handlers check.
        string[] schemes = { JwtBearerDefaults.AuthenticationScheme, "FileDownloadToken" };
        services.AddAuthorization();
        // This delegate runs when AuthorizationOptions is first resolved, not at this line. It
        // opens a scope to resolve the scoped and transient permission services, and it blocks on
        // the async call because options setup is synchronous.
        services.AddOptions<AuthorizationOptions>().Configure<IServiceProvider>((options, provider) =>
        {
            // A bare [Authorize], as on MainHub and ThreadController, uses this policy, so any
            // user authenticated by either scheme passes.
            options.DefaultPolicy = new AuthorizationPolicyBuilder(schemes).RequireAuthenticatedUser().Build();
            using var scope = provider.CreateScope();
            var allModulePermissions = scope.ServiceProvider.GetRequiredService<IModelPermissionsService>().GetAllModulePermissions().GetAwaiter().GetResult();
            foreach (var permission in allModulePermissions.SelectMany(m => m.PermissionGroups).SelectMany(g => g.Permissions))
            {
                // Example: a permission named core.users.view yields the policy
                // "Permission:core.users.view", whose requirement Name is core.users.view.
                options.AddPolicy("Permission:" + permission.Name, policy => policy
                    .AddAuthenticationSchemes(schemes)
                    .AddRequirements(new OperationAuthorizationRequirement { Name = permission.Name }));
            }
        });

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            // Creates the schema only when the database does not exist yet; it does not apply
            // migrations to an existing database.
            scope.ServiceProvider.GetRequiredService<CoreDbContext>().Database.EnsureCreated();
            var superAdminInitializer = scope.ServiceProvider.GetRequiredService<ISuperAdminInitializerService>();
            if (!superAdminInitializer.IsSuperAdminInitialized())
            {
                // A missing key gives null, which ValidatePasswordAsync rejects with the length
                // message, so startup stops with exit code 1.
                var password = app.Configuration["SuperAdmin:Password"];
                var (succeeded, errors) = await superAdminInitializer.ValidatePasswordAsync(password!);
                if (!succeeded)
                {
                    foreach (var error in errors)
                    {
                        app.Logger.LogError("SuperAdmin:Password: {Error}", error);
                    }
                    // Returns before RunAsync, so on this path the server never starts.
                    return 1;
                }
                await superAdminInitializer.InitializeSuperAdminAsync(password);
            }
        }

        app.UseSwagger();
        // Must come before UseAuthentication, so the JWT handler sees the Authorization header
        // that this middleware copies from the access_token query value.
        app.UseJwtSignalRAuthentication();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        // Hub connections must pass MainHub's [Authorize], which uses the default policy above.
        app.MapHub<MainHub>("/hubs/main");
        await app.RunAsync();
        // Reached only after the host shuts down.
        return 0;
    }
}
