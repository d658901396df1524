using ALVOVIA.Service.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;

namespace ALVOVIA.Service.Core.Tests
{
    public class Scoped
    {
    }

    /// <summary>
    /// The smallest service an application would derive from ServiceManger; counts OnDispose runs.
    /// </summary>
    public class TestService : ServiceManger
    {
        public int Disposals = 0;
        public TestService(IServiceProvider serviceProvider, ILogger<ServiceMangerObject> logger) : base(serviceProvider, logger)
        {
        }

        protected override void OnDispose()
        {
            Disposals++;
            base.OnDispose();
        }
    }

    public static class TestServices
    {
        /// <summary>
        /// A real container with the logger, a scoped service and the service classes registered;
        /// <paramref name="register"/> adds the rest.
        /// </summary>
        public static T Build<T>(Action<IServiceCollection> register = null)
        {
            var services = new ServiceCollection();
            services.AddSingleton<ILogger<ServiceMangerObject>>(NullLogger<ServiceMangerObject>.Instance);
            services.AddScoped<Scoped>();
            services.AddTransient<TestService>();
            register?.Invoke(services);
            return services.BuildServiceProvider().GetRequiredService<T>();
        }
    }
}
