using System.Linq;
using Autofac;
using Autofac.Core;
using NLog;

namespace Rendario.Applications.WelterenMineral.Utils.Bootstrap
{
    /// <summary>
    /// Gives every component that takes an NLog logger in its constructor a logger named after
    /// the component's type.
    /// </summary>
    public class NLogModule : Module
    {
        protected override void AttachToComponentRegistration(IComponentRegistry componentRegistry, IComponentRegistration registration)
        {
            registration.Preparing += (sender, e) =>
            {
                e.Parameters = e.Parameters.Union(new[]
                {
                    new ResolvedParameter((p, c) => p.ParameterType == typeof(ILogger) || p.ParameterType == typeof(Logger),
                                          (p, c) => LogManager.GetLogger(p.Member.DeclaringType.FullName))
                });
            };
        }
    }
}
