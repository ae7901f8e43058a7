using Volo.Abp.Modularity;

namespace ZENVELIX.Common.Identity
{
    /// <summary>
    /// The module of the application contracts: the service interface and its DTOs.
    /// </summary>
    public class ZWCommonIdentityApplicationContractsModule : AbpModule
    {
    }
}
