/*
 * Forwards identity operations to a remote identity service over HTTP. The base URL comes from
 * RemoteServices:IdentitySvc:BaseUrl, and the current request's access token is sent as a bearer
 * header when one exists. Each public method builds its own URL and makes one call, throwing on a
 * non-success status; the read methods deserialize the JSON body case-insensitively.
 * UpdateUserRole reads the available roles and the user's roles, then replaces the user's role
 * set. CreateUserAndUpdateRoleAsync runs the existence check, registration, second lookup and role
 * update in that order.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Identity;

namespace ZENVELIX.Common.Identity.IdentityHelpers
{
    public class IdentityHelperAppService : ApplicationService, IIdentityHelperAppService
    {
        private readonly IConfiguration _conf;
        /// <summary>
        /// Every method reads the access token from HttpContext without a null check, so these
        /// calls must run inside an HTTP request.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public IdentityHelperAppService(IConfiguration conf, IHttpContextAccessor httpContextAccessor)
        {
            _conf = conf;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Sends all fields as query-string parameters on a POST with no body. The new user's id is
        /// not returned, so callers find it afterwards through CheckIfExists, as
        /// CreateUserAndUpdateRoleAsync does.
        /// </summary>
        public async Task CreateUser(CreateUserDto input)
        {
            var url = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc")["BaseUrl"];

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append($"{url}/api/identity/accounts-extended/v2/register-with-email-confirmation?");

            // String values are URL-encoded so characters such as & or + cannot split or change
            // parameters; for example "a&b" is sent as "a%26b".
            stringBuilder.Append($"UserName={HttpUtility.UrlEncode(input.UserName)}");
            stringBuilder.Append($"&Email={HttpUtility.UrlEncode(input.Email)}");
            stringBuilder.Append($"&Password={HttpUtility.UrlEncode(input.Password)}");
            // CompanyId and EmployeeId are appended without encoding. EmployeeId is a Guid, since
            // it is passed to CheckIfExists, and its text form holds only hex digits and hyphens.
            stringBuilder.Append($"&CompanyId={input.CompanyId}");
            stringBuilder.Append($"&EmployeeId={input.EmployeeId}");
            stringBuilder.Append($"&Name={HttpUtility.UrlEncode(input.Name)}");
            stringBuilder.Append($"&SurName={HttpUtility.UrlEncode(input.SurName)}");
            stringBuilder.Append($"&PhoneNumber={HttpUtility.UrlEncode(input.PhoneNumber)}");

            // When EmployeeCode is null or empty the parameter is left out entirely, rather than
            // being sent as an empty value.
            if (!string.IsNullOrEmpty(input.EmployeeCode))
            {
                stringBuilder.Append($"&EmployeeCode={HttpUtility.UrlEncode(input.EmployeeCode)}");
            }

            // A null list makes the null-conditional comparison false, so nothing is appended.
            // Each id becomes its own repeated parameter, for example two ids give
            // "&AccessibleCompanyIds=a&AccessibleCompanyIds=b".
            if (input.AccessibleCompanyIds?.Count > 0)
            {
                foreach (var companyId in input.AccessibleCompanyIds)
                {
                    stringBuilder.Append($"&AccessibleCompanyIds={companyId}");
                }
            }

            var fullUrl = stringBuilder.ToString();

            using (HttpClient client = new HttpClient())
            {
                // If no token is stored for the current authentication, no Authorization header is
                // set and the remote service's response decides the outcome.
                var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));

                HttpResponseMessage response = await client.PostAsync(fullUrl, null);

                // Only the reason phrase goes into the exception; the response body is not read,
                // so any error details the service returns are lost.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to create user: {response.ReasonPhrase}");
                }
            }
        }

        /// <summary>
        /// Returns the id of the user linked to the employee. CreateUserAndUpdateRoleAsync treats
        /// Guid.Empty as meaning that no such user exists.
        /// </summary>
        public async Task<Guid> CheckIfExists(Guid employeeId)
        {
            var urlSection = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc");

            var baseUrl = urlSection["BaseUrl"];

            using (HttpClient client = new HttpClient())
            {
                var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append($"{baseUrl}/api/identity/users-extended/user-exists-for-employee-id/{employeeId}");

                var url = stringBuilder.ToString();

                HttpResponseMessage response = await client.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to check user existence: {response.ReasonPhrase}");
                }
                var responseBody = await response.Content.ReadAsStringAsync();
                // The body is a JSON string, that is, a GUID wrapped in double quotes. Trim
                // removes the quotes before parsing, and Guid.Parse throws FormatException on
                // anything else, such as an empty body.
                return Guid.Parse(responseBody.Trim('"'));
            }
        }
        /// <summary>
        /// Makes one GET, then reads the same body twice: once into the DTO and once as a
        /// JsonDocument to copy four extra properties.
        /// </summary>
        public async Task<IdentityUserDto> GetUserAsync(Guid userId)
        {
            var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
            var url = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc")["BaseUrl"];

            using (HttpClient client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var fullUrl = $"{url}/api/identity/users/{userId}";
                HttpResponseMessage response = await client.GetAsync(fullUrl);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to get user: {response.ReasonPhrase}");
                }

                var responseBody = await response.Content.ReadAsStringAsync();

                // Parse user DTO
                IdentityUserDto user = JsonSerializer.Deserialize<IdentityUserDto>(responseBody, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Extract extra properties
                using (JsonDocument doc = JsonDocument.Parse(responseBody))
                {
                    // These lookups are case-sensitive, unlike the deserializer above, so the
                    // property names must match exactly. GetString accepts only JSON strings or
                    // null and throws InvalidOperationException for any other kind of value.
                    if (doc.RootElement.TryGetProperty("extraProperties", out var extraProperties))
                    {
                        if (extraProperties.TryGetProperty("CompanyId", out var companyId))
                        {
                            user.SetProperty("CompanyId", companyId.GetString());
                        }
                        if (extraProperties.TryGetProperty("EmployeeId", out var employeeId))
                        {
                            user.SetProperty("EmployeeId", employeeId.GetString());
                        }
                        if (extraProperties.TryGetProperty("EmployeeCode", out var employeeCode))
                        {
                            user.SetProperty("EmployeeCode", employeeCode.GetString());
                        }
                        if (extraProperties.TryGetProperty("AccessibleCompanyIds", out var accessibleCompanyIds))
                        {
                            user.SetProperty("AccessibleCompanyIds", accessibleCompanyIds.GetString());
                        }
                    }
                }

                return user;
            }
        }

        // Get roles for the user
        public async Task<ListResultDto<IdentityRoleDto>> GetUserRoles(Guid userId)
        {
            var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
            var url = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc")["BaseUrl"];

            // This initial value is never returned: it is either overwritten by the deserialized
            // body or abandoned when the status check throws.
            ListResultDto<IdentityRoleDto> userRoles = new ListResultDto<IdentityRoleDto>();

            using (HttpClient client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append($"{url}/api/identity/users/{userId}/roles");

                var fullUrl = stringBuilder.ToString();

                var response = await client.GetAsync(fullUrl);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to get user roles: {response.ReasonPhrase}");
                }

                var responseBody = await response.Content.ReadAsStringAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                userRoles = JsonSerializer.Deserialize<ListResultDto<IdentityRoleDto>>(responseBody, options);
            }

            return userRoles;
        }

        // Get existing roles, can filter by roleName
        public async Task<PagedResultDto<IdentityRoleDto>> GetExistingRoles(string roleName = null)
        {
            var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
            var url = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc")["BaseUrl"];

            PagedResultDto<IdentityRoleDto> roles = new PagedResultDto<IdentityRoleDto>();

            using (HttpClient client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                StringBuilder stringBuilder = new StringBuilder();
                // When roleName is null or empty the URL ends with a bare "?" and carries no
                // filter, so no name filter is sent.
                stringBuilder.Append($"{url}/api/identity/roles?");

                if (!string.IsNullOrEmpty(roleName))
                {
                    // The remote Filter matches names that contain roleName, not only exact names,
                    // which is why UpdateUserRole checks for an exact match afterwards.
                    stringBuilder.Append($"Filter={HttpUtility.UrlEncode(roleName)}");
                }

                var fullUrl = stringBuilder.ToString();

                HttpResponseMessage response = await client.GetAsync(fullUrl);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to get roles: {response.ReasonPhrase}");
                }

                var responseBody = await response.Content.ReadAsStringAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                roles = JsonSerializer.Deserialize<PagedResultDto<IdentityRoleDto>>(responseBody, options);
            }

            return roles;
        }

        // Update roles for the user
        public async Task UpdateRolesForUser(Guid userId, List<string> listOfRolesToUpdate)
        {
            var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
            var url = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc")["BaseUrl"];

            using (HttpClient client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                // Accepts any media type because the response body of this call is never read.
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));

                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append($"{url}/api/identity/users/{userId}/roles");

                var fullUrl = stringBuilder.ToString();

                // Build the content as JSON
                var content = new StringContent(
                    JsonSerializer.Serialize(new { roleNames = listOfRolesToUpdate }),
                    Encoding.UTF8,
                    "application/json"
                );

                // UpdateUserRole removes a role by sending the list without it, so this PUT is
                // used as a full replacement of the user's roles. Roles missing from
                // listOfRolesToUpdate are expected to be dropped.
                HttpResponseMessage response = await client.PutAsync(fullUrl, content);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to update user roles: {response.ReasonPhrase}");
                }
            }
        }
        // Update User Role
        public async Task UpdateUserRole(Guid userId, string roleName, bool add)
        {
            var accessToken = await _httpContextAccessor.HttpContext.GetTokenAsync("access_token");
            var url = _conf.GetSection("RemoteServices")
                .GetSection("IdentitySvc")["BaseUrl"];

            // These initial values are placeholders, and each is overwritten before it is read.
            PagedResultDto<IdentityRoleDto> existingRoles = new PagedResultDto<IdentityRoleDto>();
            ListResultDto<IdentityRoleDto> userRoles = new ListResultDto<IdentityRoleDto>();

            List<string> currentRolesAfterUpdate = new List<string>();

            existingRoles = await GetExistingRoles(roleName);

            // The filter also returns roles whose names only contain roleName, so an exact name
            // match is required.
            if (!existingRoles.Items.Any(x => x.Name == roleName))
            {
                throw new BusinessException(message: "Role not found: " + roleName);
            }

            // Get roles assigned to the user
            userRoles = await GetUserRoles(userId);

            // Check if the role exists for the user
            var doesRoleNameExist = userRoles.Items.Any(x => x.Name == roleName);
            // Both early returns make the call idempotent: adding a role the user already has, or
            // removing one they lack, sends no PUT.
            if (doesRoleNameExist && add)
            {
                // Role already assigned, nothing to add
                return;
            }
            else if (!doesRoleNameExist && !add)
            {
                // Role not assigned, nothing to remove
                return;
            }

            //Make a list of roles holding rolenames of current nd add or remove the new role
            if (add)
            {
                // For example, a user with roles [A, B] who is given C is sent [A, B, C]. Removing
                // B from [A, B] instead sends [A].
                currentRolesAfterUpdate = userRoles.Items.Select(x => x.Name).ToList();
                currentRolesAfterUpdate.Add(roleName);

            }
            else
                currentRolesAfterUpdate = userRoles.Items.Where(x => x.Name != roleName).Select(x => x.Name).ToList();

            // Any failure here surfaces as the exception thrown by UpdateRolesForUser. The user's
            // roles stay as they were only if the PUT itself was rejected.
            await UpdateRolesForUser(userId, currentRolesAfterUpdate);
        }

        // Create User and Update Role in one function
        public async Task CreateUserAndUpdateRoleAsync(CreateUserDto input, string roleName, bool add)
        {
            // A user that already exists is reused, so an existing account is never registered a
            // second time.
            Guid userId = await CheckIfExists(input.EmployeeId);

            if (userId == Guid.Empty)
            {
                await CreateUser(input);
                // CreateUser returns no id, so the user is looked up again by EmployeeId to get
                // the new account's id.
                userId = await CheckIfExists(input.EmployeeId);
            }

            // Guards against the second lookup still returning Guid.Empty, which would leave no
            // user to update.
            if (userId != Guid.Empty)
            {
                // Update the role for the created user
                await UpdateUserRole(userId, roleName, add);
            }
            else
            {
                throw new BusinessException(message: "User creation failed or user does not exist after creation.");
            }
        }
    }
}
