// Stand-in for the unserved ABP packages Volo.Abp.Identity.Application(.Contracts): the identity DTOs and module.
using System;
using System.Collections.Generic;
using Volo.Abp.Data;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity
{
    public class IdentityUserDto : IHasExtraProperties
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string PhoneNumber { get; set; }

        // Get-only, so JSON never fills it: values arrive through SetProperty.
        public Dictionary<string, object> ExtraProperties { get; } = new Dictionary<string, object>();
    }

    public class IdentityRoleDto
    {
        public string Name { get; set; }
    }

    public class AbpIdentityApplicationModule : AbpModule
    {
    }
}
