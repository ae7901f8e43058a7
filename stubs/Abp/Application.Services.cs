// Stand-in for the unserved ABP package Volo.Abp.Ddd.Application(.Contracts): the application service types.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    /// <summary>
    /// Base of application services; being transient, a subclass in a module's assembly is
    /// registered by Volo.Abp.Core under the interface named after it.
    /// </summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
    }
}
