// Stand-in for Autofac.Extras.DynamicProxy2 (not served): interface interceptors on an Autofac
// registration, made with Castle DynamicProxy when the component is activated.
using System;
using System.Linq;
using Autofac.Builder;
using Autofac.Core;
using Castle.DynamicProxy;

namespace Autofac.Extras.DynamicProxy2
{
    public static class RegistrationExtensions
    {
        private const string InterceptorsKey = "Autofac.Extras.DynamicProxy2.RegistrationExtensions.InterceptorsPropertyName";
        private static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();

        /// <summary>
        /// Wraps the component in a proxy over all its interfaces that runs the interceptors named
        /// with InterceptedBy, in that order.
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TSingleRegistrationStyle> EnableInterfaceInterceptors<TLimit, TActivatorData, TSingleRegistrationStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TSingleRegistrationStyle> registration)
        {
            // Unlike Autofac's version, which proxies the interfaces of the instance's type, also
            // reads Intercept attributes and throws for a non-interface service, this stub proxies
            // only registered interface services and takes interceptors only from InterceptedBy.
            registration.RegistrationData.ActivatingHandlers.Add((sender, e) =>
            {
                var interfaces = e.Component.Services.OfType<IServiceWithType>()
                    .Select(s => s.ServiceType).Where(t => t.IsInterface && ProxyUtil.IsAccessible(t)).Distinct().ToArray();
                if (interfaces.Length == 0)
                {
                    return;
                }

                var interceptors = e.Component.Metadata.TryGetValue(InterceptorsKey, out var value)
                    ? ((Type[])value).Select(t => (IInterceptor)e.Context.Resolve(t)).ToArray()
                    : new IInterceptor[0];
                var proxy = ProxyGenerator.CreateInterfaceProxyWithTarget(interfaces[0], interfaces.Skip(1).ToArray(), e.Instance, interceptors);
                e.ReplaceInstance(proxy);
            });
            return registration;
        }

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InterceptedBy<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> builder, params Type[] interceptorServiceTypes)
        {
            var existing = builder.RegistrationData.Metadata.TryGetValue(InterceptorsKey, out var value) ? (Type[])value : new Type[0];
            builder.RegistrationData.Metadata[InterceptorsKey] = existing.Concat(interceptorServiceTypes).ToArray();
            return builder;
        }
    }
}
