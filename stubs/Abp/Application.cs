// Stand-in for the unserved ABP package Volo.Abp.Ddd.Application: its module.
using Volo.Abp.Modularity;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
    }
}
