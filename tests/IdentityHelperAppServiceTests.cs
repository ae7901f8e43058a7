/*
 * Tests IdentityHelperAppService end to end. HostFixture starts the in-memory IdentitySvc server
 * on a free loopback port, points the example host's RemoteServices:IdentitySvc:BaseUrl at it, and
 * sets a request carrying a bearer token before each service is taken. All tests in the class
 * share one fixture, so users pile up on one server. Each test therefore makes its own user with
 * fresh GUIDs, and each user name carries a GUID so the server's duplicate-name check never
 * refuses it. The role tests expect the server's configured roles to be admin, manager and
 * employee, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Xunit;
using ZENVELIX.Common.Identity.IdentityHelpers;

namespace Tests
{
    /// <summary>
    /// Starts the stand-in identity server on a free loopback port and the example's host module
    /// pointed at it, as a host does.
    /// </summary>
    public class HostFixture : IAsyncLifetime
    {
        private WebApplication _server;
        private IAbpApplicationWithInternalServiceProvider _application;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system pick a free port; the bound address can only be
            // read from _server.Urls after StartAsync, which is why the server starts before the
            // application is created.
            _server = IdentitySvc.IdentityServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await _server.StartAsync();
            // Command-line arguments set the base URL here, so the example host reaches this
            // server and no settings file is needed.
            _application = await AbpApplicationFactory.CreateAsync<ExampleHostModule>(options =>
                options.Configuration.CommandLineArgs = new[]
                {
                    "--RemoteServices:IdentitySvc:BaseUrl=" + _server.Urls.First(), "--Abp:Telemetry:IsEnabled=false"
                });
            await _application.InitializeAsync();
        }

        /// <summary>
        /// Sets the current request, with the bearer token when there is one, and takes the service.
        /// </summary>
        public IIdentityHelperAppService Service(string token = "test-token")
        {
            // Each request gets its own scope, as in a web host, so no handler keeps an earlier token.
            var httpContext = new DefaultHttpContext { RequestServices = _application.ServiceProvider.CreateScope().ServiceProvider };
            // With a null token the request has no Authorization header, so BearerTokenHandler
            // returns NoResult and the server's middleware would answer 401;
            // Jobs_WithoutBearerToken_Throw relies on this.
            if (token != null)
            {
                httpContext.Request.Headers.Authorization = "Bearer " + token;
            }
            // The request is set before the service is resolved, so every call made through the
            // returned service sees this header.
            _application.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;
            return _application.ServiceProvider.GetRequiredService<IIdentityHelperAppService>();
        }

        public async Task DisposeAsync()
        {
            // The application shuts down and is disposed before the server it calls is disposed.
            await _application.ShutdownAsync();
            _application.Dispose();
            await _server.DisposeAsync();
        }
    }

    public class IdentityHelperAppServiceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _fixture;
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets a service
        /// resolved after a fresh request with test-token.
        /// </summary>
        private readonly IIdentityHelperAppService _service;

        public IdentityHelperAppServiceTests(HostFixture fixture)
        {
            _fixture = fixture;
            _service = fixture.Service();
        }

        /// <summary>
        /// The user name, password and name hold spaces, &amp; and +, which change meaning when
        /// sent in a query string or form body (+ reads as a space, &amp; splits fields), so
        /// CreateUser_SendsEveryFieldUnchanged catches any encoding that alters them.
        /// </summary>
        private static CreateUserDto NewUser(string employeeCode = "E-1") => new CreateUserDto
        {
            UserName = "ann & bob+" + Guid.NewGuid().ToString("N"),
            Email = "user@example.com",
            Password = "pass word&x=1+2",
            CompanyId = Guid.NewGuid(),
            EmployeeId = Guid.NewGuid(),
            Name = "Ann & Bob+",
            SurName = "Doe",
            PhoneNumber = "+1 555",
            EmployeeCode = employeeCode,
            AccessibleCompanyIds = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() },
        };

        /// <summary>
        /// CreateUser returns nothing, so the new user's id is found again through its employee id.
        /// </summary>
        private async Task<Guid> CreateAsync(CreateUserDto input)
        {
            await _service.CreateUser(input);
            return await _service.CheckIfExists(input.EmployeeId);
        }

        /// <summary>
        /// Names are sorted so assertions don't depend on the server's order: roles set as manager,
        /// admin come back as admin, manager.
        /// </summary>
        private async Task<string[]> RoleNamesAsync(Guid userId) =>
            (await _service.GetUserRoles(userId)).Items.Select(r => r.Name).OrderBy(n => n).ToArray();

        [Fact]
        public async Task CreateUser_SendsEveryFieldUnchanged()
        {
            var input = NewUser();
            var user = await _service.GetUserAsync(await CreateAsync(input));

            Assert.Equal(input.UserName, user.UserName);
            Assert.Equal(input.Name, user.Name);
            Assert.Equal(input.SurName, user.Surname);
            Assert.Equal(input.PhoneNumber, user.PhoneNumber);
            // The server joins the company ids with commas, so the expected value is built the
            // same way.
            Assert.Equal(string.Join(",", input.AccessibleCompanyIds), user.ExtraProperties["AccessibleCompanyIds"]);
        }

        [Fact]
        public async Task CreateUser_LeavesOutEmptyEmployeeCode_AndThrowsWhenRefused()
        {
            // The server stores EmployeeCode only when it arrives non-null, so this asserts that
            // an empty code never reaches it as a value.
            var user = await _service.GetUserAsync(await CreateAsync(NewUser(employeeCode: "")));
            Assert.False(user.ExtraProperties.ContainsKey("EmployeeCode"));

            var refused = NewUser();
            // An empty e-mail makes the server answer 400; ThrowsAsync needs exactly Exception,
            // not a subclass.
            refused.Email = "";
            await Assert.ThrowsAsync<Exception>(() => _service.CreateUser(refused));
        }

        [Fact]
        public async Task CheckIfExists_FindsUserOfEmployee_OrGivesEmpty()
        {
            var input = NewUser();
            var userId = await CreateAsync(input);

            Assert.NotEqual(Guid.Empty, userId);
            Assert.Equal(input.UserName, (await _service.GetUserAsync(userId)).UserName);
            // An employee id that no user has makes the server return Guid.Empty.
            Assert.Equal(Guid.Empty, await _service.CheckIfExists(Guid.NewGuid()));
        }

        [Fact]
        public async Task GetUserAsync_CopiesCompanyAndEmployeeIntoExtraProperties()
        {
            var input = NewUser();
            var user = await _service.GetUserAsync(await CreateAsync(input));

            Assert.Equal(input.CompanyId.ToString(), user.ExtraProperties["CompanyId"]);
            Assert.Equal(input.EmployeeId.ToString(), user.ExtraProperties["EmployeeId"]);
            Assert.Equal(input.EmployeeCode, user.ExtraProperties["EmployeeCode"]);
            Assert.Equal(string.Join(",", input.AccessibleCompanyIds), user.ExtraProperties["AccessibleCompanyIds"]);
        }

        [Fact]
        public async Task GetUserRoles_ListsRolesOfUser()
        {
            var userId = await CreateAsync(NewUser());
            Assert.Empty(await RoleNamesAsync(userId));

            await _service.UpdateRolesForUser(userId, new List<string> { "manager", "admin" });
            Assert.Equal(new[] { "admin", "manager" }, await RoleNamesAsync(userId));

            // For an unknown user id the server answers 404; the test expects a plain Exception
            // whose message holds this text.
            var refused = await Assert.ThrowsAsync<Exception>(() => _service.GetUserRoles(Guid.NewGuid()));
            Assert.Contains("Failed to get user roles", refused.Message);
        }

        [Fact]
        public async Task GetExistingRoles_ListsAll_OrThoseMatchingFilter()
        {
            var all = await _service.GetExistingRoles();
            // Count and order come straight from the server's configured Roles list, which it does
            // not sort.
            Assert.Equal(3, all.TotalCount);
            Assert.Equal(new[] { "admin", "manager", "employee" }, all.Items.Select(r => r.Name));

            // The filter is a case-insensitive substring match, so among admin, manager and
            // employee only manager contains MAN.
            var filtered = await _service.GetExistingRoles("MAN");
            Assert.Equal(1, filtered.TotalCount);
            Assert.Equal("manager", Assert.Single(filtered.Items).Name);
        }

        [Fact]
        public async Task UpdateRolesForUser_ReplacesWholeSet()
        {
            var userId = await CreateAsync(NewUser());
            await _service.UpdateRolesForUser(userId, new List<string> { "admin", "manager" });
            // The server's PUT replaces the whole list, so after the second call only employee is
            // left.
            await _service.UpdateRolesForUser(userId, new List<string> { "employee" });

            Assert.Equal(new[] { "employee" }, await RoleNamesAsync(userId));
        }

        [Fact]
        public async Task UpdateUserRole_AddsOnce_Removes_AndRejectsUnknownRole()
        {
            var userId = await CreateAsync(NewUser());
            await _service.UpdateRolesForUser(userId, new List<string> { "employee" });

            await _service.UpdateUserRole(userId, "admin", true);
            // Adding a role the user already has must not duplicate it; the sorted result still
            // holds one admin.
            await _service.UpdateUserRole(userId, "admin", true);
            Assert.Equal(new[] { "admin", "employee" }, await RoleNamesAsync(userId));

            await _service.UpdateUserRole(userId, "admin", false);
            Assert.Equal(new[] { "employee" }, await RoleNamesAsync(userId));

            // auditor is not among the configured roles; the test expects exactly a
            // BusinessException rather than a plain Exception.
            await Assert.ThrowsAsync<BusinessException>(() => _service.UpdateUserRole(userId, "auditor", true));
        }

        [Fact]
        public async Task CreateUserAndUpdateRoleAsync_CreatesOnce_AndKeepsOneCopyOfRole()
        {
            var input = NewUser();
            await _service.CreateUserAndUpdateRoleAsync(input, "admin", true);
            var userId = await _service.CheckIfExists(input.EmployeeId);
            // A second call for the same employee must neither register another user nor add admin
            // again.
            await _service.CreateUserAndUpdateRoleAsync(input, "admin", true);

            Assert.Equal(userId, await _service.CheckIfExists(input.EmployeeId));
            Assert.Equal(new[] { "admin" }, await RoleNamesAsync(userId));
        }

        [Fact]
        public async Task Jobs_WithoutBearerToken_Throw()
        {
            var userId = await CreateAsync(NewUser());
            // Service(null) replaces the current request with one that has no Authorization
            // header, so the calls below go out without a token.
            var service = _fixture.Service(token: null);

            // ThrowsAnyAsync also accepts derived exception types, unlike the ThrowsAsync used
            // elsewhere.
            await Assert.ThrowsAnyAsync<Exception>(() => service.CheckIfExists(Guid.NewGuid()));
            await Assert.ThrowsAnyAsync<Exception>(() => service.GetUserRoles(userId));
            await Assert.ThrowsAnyAsync<Exception>(() => service.UpdateRolesForUser(userId, new List<string>()));
        }
    }
}
