// Stand-in for the Typesense client (the Typesense package is not served): node settings and registration.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Typesense.Setup;

public class Node
{
    public Node(string host, string port, string protocol = "http")
    {
        Host = host;
        Port = port;
        Protocol = protocol;
    }

    public string Host { get; set; }
    public string Port { get; set; }
    public string Protocol { get; set; }
}

public class Config
{
    public string ApiKey { get; set; } = string.Empty;
    public IReadOnlyCollection<Node> Nodes { get; set; } = new List<Node>();
}

public static class TypesenseExtension
{
    /// <summary>Registers <see cref="ITypesenseClient"/> over a typed HttpClient with the given settings.</summary>
    public static IServiceCollection AddTypesenseClient(this IServiceCollection services, Action<Config> config,
        bool enableHttpCompression = true)
    {
        services.Configure(config);
        services.AddHttpClient<ITypesenseClient, TypesenseClient>();
        return services;
    }
}
