/*
 * Checks start-up. A fresh database gets a single admin user in the Super administrator role and
 * Swagger is served, while starting without a super admin password makes Main return 1.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace EvreNia.Core.Web.Tests;

public class StartTests
{
    [Fact]
    public async Task FreshDatabaseSeedsAdminAndServesSwagger()
    {
        using var factory = new SecurityFactory();
        // AdminId reads the seeded user, so the token's sub is the real admin id.
        var client = factory.Client(factory.AdminId, "core.users.view");

        var swagger = await factory.CreateClient().GetAsync("/swagger/v1/swagger.json");
        Assert.Equal(HttpStatusCode.OK, swagger.StatusCode);

        var users = await client.GetFromJsonAsync<List<UserDto>>("/api/account/users");
        var admin = Assert.Single(users!);
        Assert.Equal("admin", admin.UserName);
        Assert.Equal(["Super administrator"], admin.Roles);
    }

    [Fact]
    public async Task StartWithoutSuperAdminPasswordExitsWithOne()
    {
        var database = Path.Combine(Directory.CreateTempSubdirectory("security-tests").FullName, "core.db");
        // An empty SuperAdmin:Password on the command line makes Main return 1.
        var exitCode = await Program.Main([$"--ConnectionStrings:Default=Data Source={database}", "--SuperAdmin:Password="]);
        Assert.Equal(1, exitCode);
    }

    private record UserDto(string Id, string UserName, string[] Roles);
}
