// Plays the host: creates the ABP application, sets a request carrying a bearer token, and runs
// the service's jobs against the identity server at RemoteServices:IdentitySvc:BaseUrl.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Example;
using ZENVELIX.Common.Identity.IdentityHelpers;

// Configuration files are looked up beside the assembly, which is where
// RemoteServices:IdentitySvc:BaseUrl must be set; the using declaration disposes the application
// when the program ends.
using var application = await AbpApplicationFactory.CreateAsync<ExampleHostModule>(options =>
    options.Configuration.BasePath = AppContext.BaseDirectory);
await application.InitializeAsync();

var httpContext = new DefaultHttpContext { RequestServices = application.ServiceProvider };
// The value must start with "Bearer " including the space, or BearerTokenHandler returns NoResult
// and keeps no access_token.
httpContext.Request.Headers.Authorization = "Bearer example-token";
application.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;

var service = application.ServiceProvider.GetRequiredService<IIdentityHelperAppService>();
// The "N" format gives 32 hex digits without hyphens, and the user name takes the first 8 of them,
// so names differ between runs; the identity server in IdentitySvc refuses a second user with the
// same name.
var employeeId = Guid.NewGuid();
await service.CreateUserAndUpdateRoleAsync(new CreateUserDto
{
    UserName = "jane.doe." + employeeId.ToString("N").Substring(0, 8),
    Email = "jane.doe@example.com",
    Password = "Secret 1&2+3",
    CompanyId = Guid.NewGuid(),
    EmployeeId = employeeId,
    Name = "Jane",
    SurName = "Doe",
    PhoneNumber = "+1 555 0100",
    EmployeeCode = "E-100",
    AccessibleCompanyIds = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() },
}, "admin", true);

var userId = await service.CheckIfExists(employeeId);
var user = await service.GetUserAsync(userId);
var roles = await service.GetUserRoles(userId);

Console.WriteLine($"User {user.Id}: {user.UserName} ({user.Name} {user.Surname}, {user.Email}, {user.PhoneNumber})");
foreach (var property in user.ExtraProperties)
{
    Console.WriteLine($"  {property.Key}: {property.Value}");
}
Console.WriteLine($"Roles: {string.Join(", ", roles.Items.Select(r => r.Name))}");

await application.ShutdownAsync();
