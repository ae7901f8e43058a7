/*
 * ABP module with no setup of its own, which depends on the contracts, DDD application and
 * Identity application modules.
 */
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace ZENVELIX.Common.Identity
{
    [DependsOn(
        typeof(ZWCommonIdentityApplicationContractsModule), typeof(AbpDddApplicationModule),
        typeof(Volo.Abp.Identity.AbpIdentityApplicationModule)
    )]
    public class ZWCommonIdentityApplicationModule : AbpModule
    {
    }
}
