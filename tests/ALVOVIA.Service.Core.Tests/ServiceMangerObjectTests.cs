/*
 * Checks the container helpers on a ServiceManger-derived service. Registered types resolve, and
 * unregistered ones throw InvalidOperationException in both the generic and Type forms. Scopes are
 * independent, and OnDispose runs only once.
 */
using ALVOVIA.Service.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using Xunit;

namespace ALVOVIA.Service.Core.Tests
{
    public class ServiceMangerObjectTests
    {
        [Fact]
        public void GetServiceResolvesRegisteredAndThrowsForMissing()
        {
            var service = TestServices.Build<TestService>();

            Assert.NotNull(service.GetService<Scoped>());
            Assert.IsType<Scoped>(service.GetService(typeof(Scoped)));
            Assert.Throws<InvalidOperationException>(() => service.GetService<ServiceMangerObjectTests>());
            Assert.Throws<InvalidOperationException>(() => service.GetService(typeof(ServiceMangerObjectTests)));
        }

        [Fact]
        public async Task ScopesAreNewScopesOfTheProvider()
        {
            var service = TestServices.Build<TestService>();

            // Scoped is registered as scoped, so two scopes must give two distinct instances.
            using (var first = service.CreateScope())
            using (var second = service.CreateScope())
                Assert.NotSame(first.ServiceProvider.GetRequiredService<Scoped>(), second.ServiceProvider.GetRequiredService<Scoped>());
            await using (var first = service.CreateAsyncScope())
            await using (var second = service.CreateAsyncScope())
                Assert.NotSame(first.ServiceProvider.GetRequiredService<Scoped>(), second.ServiceProvider.GetRequiredService<Scoped>());
        }

        [Fact]
        public void DisposeRunsOnDisposeOnce()
        {
            var service = TestServices.Build<TestService>();

            // The second Dispose must not run OnDispose again, so Disposals stays at 1.
            service.Dispose();
            service.Dispose();

            Assert.Equal(1, service.Disposals);
        }
    }
}
