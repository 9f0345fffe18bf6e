/*
 * Test host for the web service. Each instance points the app at its own temporary folder and
 * SQLite file and sets the super admin password. A test can also add settings or replace services
 * before the host starts. Settings and ConfigureServices are read in ConfigureWebHost, so they
 * must be set before the first use of Services, CreateClient or any helper here. Token signs
 * bearer tokens from the host's Authentication section, and Client and ConnectHub attach those
 * tokens to HTTP requests and hub connections.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using EvreNia.Core.EntityFramework;
using EvreNia.Core.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace EvreNia.Core.Web.Tests;

/// <summary>
/// Starts the service on a new SQLite database in a folder of its own, which is also APP_DATA_PATH.
/// </summary>
public class SecurityFactory : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Admin!123";

    /// <summary>
    /// Created once per factory, so each test gets a separate database, data folder and message
    /// file.
    /// </summary>
    public string DataPath { get; } = Directory.CreateTempSubdirectory("security-tests").FullName;
    public Dictionary<string, string?> Settings { get; } = new();
    public Action<IServiceCollection>? ConfigureServices { get; set; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Combine(DataPath, "core.db")}");
        builder.UseSetting("SuperAdmin:Password", AdminPassword);
        builder.UseSetting("APP_DATA_PATH", DataPath);
        // Applied after the fixed settings, so an entry here can override them.
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }
        if (ConfigureServices != null)
        {
            // Runs after the app's own registrations, so a service added here is the one resolved.
            builder.ConfigureTestServices(ConfigureServices);
        }
    }

    public ICoreDbContext CreateDb() => Services.GetRequiredService<IDomainSpecificDbContextFactory<ICoreDbContext>>().CreateDbContext();

    public string AdminId
    {
        get
        {
            using var db = CreateDb();
            // Single throws unless exactly one user is named admin, the account seeded at start.
            return db.Users.Single(u => u.UserName == "admin").Id;
        }
    }

    /// <summary>
    /// Signs a token as stubs/sign-in.py does: HS256 with the Authentication settings.
    /// </summary>
    public string Token(string userId, params string[] permissions)
    {
        var settings = Services.GetRequiredService<IConfiguration>().GetSection("Authentication");
        var claims = new List<Claim> { new("sub", userId) };
        claims.AddRange(permissions.Select(p => new Claim("permission", p)));
        // Uses the issuer, audience and key the host validates with, so the host accepts these
        // tokens; each token expires one hour after creation.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = settings["Issuer"],
            Audience = settings["Audience"],
            Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings["Key"]!)), SecurityAlgorithms.HmacSha256)
        });
    }

    public HttpClient Client(string userId, params string[] permissions)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(userId, permissions));
        return client;
    }

    /// <summary>
    /// Connects to the hub with the token in the access_token query parameter, as browsers do.
    /// </summary>
    public async Task<HubConnection> ConnectHub(string userId, params string[] permissions)
    {
        var url = new Uri(Server.BaseAddress, "hubs/main?access_token=" + Token(userId, permissions));
        var connection = new HubConnectionBuilder()
            .WithUrl(url, o =>
            {
                // Routes the connection through the in-memory test server. Long polling uses plain
                // HTTP requests, which this handler can serve.
                o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }

    /// <summary>
    /// Resolves from a new scope, so scoped services can be fetched outside a request.
    /// </summary>
    public T Scoped<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();
}
