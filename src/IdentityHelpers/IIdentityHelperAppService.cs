/*
 * Declares the jobs run against the remote identity server: registering a user, finding and
 * reading users, listing roles, and reading or changing a user's roles. CreateUser returns no id,
 * so callers follow it with CheckIfExists on the employee id and pass that id to the other
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Identity;

namespace ZENVELIX.Common.Identity.IdentityHelpers
{
    /// <summary>
    /// Users and their roles on the remote identity server.
    /// </summary>
    public interface IIdentityHelperAppService : IApplicationService
    {
        Task CreateUser(CreateUserDto input);
        Task<Guid> CheckIfExists(Guid employeeId);
        Task<IdentityUserDto> GetUserAsync(Guid userId);
        Task<ListResultDto<IdentityRoleDto>> GetUserRoles(Guid userId);
        Task<PagedResultDto<IdentityRoleDto>> GetExistingRoles(string roleName = null);
        Task UpdateRolesForUser(Guid userId, List<string> listOfRolesToUpdate);
        Task UpdateUserRole(Guid userId, string roleName, bool add);
        Task CreateUserAndUpdateRoleAsync(CreateUserDto input, string roleName, bool add);
    }
}
