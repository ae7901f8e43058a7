// Stand-in for the remote identity server: the routes that IdentityHelperAppService calls,
// with users and their roles kept in memory. Any bearer token is accepted (a sign-in stand-in);
// no e-mail is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

IdentitySvc.IdentityServer.Create(args).Run();

namespace IdentitySvc
{
    public record Registration(string UserName, string Email, string Password, Guid CompanyId, Guid EmployeeId,
        string Name, string SurName, string PhoneNumber, string EmployeeCode, [FromQuery] Guid[] AccessibleCompanyIds);

    public record RoleUpdate(List<string> RoleNames);

    public static class IdentityServer
    {
        private class User
        {
            public Guid Id { get; } = Guid.NewGuid();
            public Registration Data { get; init; }
            public List<string> Roles { get; set; } = new List<string>();
        }

        /// <summary>
        /// Builds the server with all its endpoints; the roles come from its appsettings.json, copied
        /// beside the assembly as IdentitySvc.appsettings.json, and the address from the arguments (--urls).
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Configuration.AddJsonFile("IdentitySvc.appsettings.json");
            var app = builder.Build();
            var roles = app.Configuration.GetSection("Roles").Get<string[]>() ?? Array.Empty<string>();
            var users = new List<User>();

            app.Use(async (context, next) =>
            {
                if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });

            app.MapPost("/api/identity/accounts-extended/v2/register-with-email-confirmation", ([AsParameters] Registration data) =>
            {
                lock (users)
                {
                    if (string.IsNullOrEmpty(data.UserName) || string.IsNullOrEmpty(data.Email) || string.IsNullOrEmpty(data.Password)
                        || users.Any(u => u.Data.UserName == data.UserName))
                    {
                        return Results.BadRequest();
                    }
                    users.Add(new User { Data = data });
                    return Results.Ok();
                }
            });

            app.MapGet("/api/identity/users-extended/user-exists-for-employee-id/{employeeId:guid}", (Guid employeeId) =>
            {
                lock (users)
                {
                    return Results.Json(users.FirstOrDefault(u => u.Data.EmployeeId == employeeId)?.Id ?? Guid.Empty);
                }
            });

            app.MapGet("/api/identity/users/{id:guid}", (Guid id) =>
            {
                lock (users)
                {
                    var user = users.FirstOrDefault(u => u.Id == id);
                    if (user == null)
                    {
                        return Results.NotFound();
                    }
                    var data = user.Data;
                    var extraProperties = new Dictionary<string, string>
                    {
                        ["CompanyId"] = data.CompanyId.ToString(),
                        ["EmployeeId"] = data.EmployeeId.ToString(),
                        ["AccessibleCompanyIds"] = string.Join(",", data.AccessibleCompanyIds),
                    };
                    if (data.EmployeeCode != null)
                    {
                        extraProperties["EmployeeCode"] = data.EmployeeCode;
                    }
                    return Results.Json(new
                    {
                        user.Id, data.UserName, data.Email, data.Name, Surname = data.SurName, data.PhoneNumber, extraProperties
                    });
                }
            });

            app.MapGet("/api/identity/users/{id:guid}/roles", (Guid id) =>
            {
                lock (users)
                {
                    var user = users.FirstOrDefault(u => u.Id == id);
                    return user == null
                        ? Results.NotFound(new { error = new { message = "User not found" } })
                        : Results.Json(new { items = user.Roles.Select(r => new { name = r }) });
                }
            });

            app.MapPut("/api/identity/users/{id:guid}/roles", (Guid id, RoleUpdate body) =>
            {
                lock (users)
                {
                    var user = users.FirstOrDefault(u => u.Id == id);
                    if (user == null)
                    {
                        return Results.NotFound();
                    }
                    if (body.RoleNames.Any(name => !roles.Contains(name)))
                    {
                        return Results.BadRequest();
                    }
                    user.Roles = body.RoleNames;
                    return Results.NoContent();
                }
            });

            app.MapGet("/api/identity/roles", (string filter) =>
            {
                var matches = roles.Where(r => string.IsNullOrEmpty(filter) || r.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                return Results.Json(new { totalCount = matches.Count, items = matches.Select(r => new { name = r }) });
            });

            return app;
        }
    }
}
