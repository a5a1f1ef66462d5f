using Microsoft.AspNetCore.Builder;
using ReArena.Stubs;
using Xunit;

namespace ReArena.Tests;

/// The service stand-in, started once on the port that HTTPS_PROXY names, serving Feed under /dl/.
public sealed class ServiceFixture : IDisposable
{
    public string Feed { get; } = Directory.CreateTempSubdirectory().FullName;
    private readonly WebApplication _service;

    public ServiceFixture() =>
        _service = Service.Start(new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY")!).Port, Feed);

    public void Dispose() => _service.StopAsync().Wait();
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
