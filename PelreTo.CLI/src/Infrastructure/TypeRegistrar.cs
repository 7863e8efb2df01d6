/*
 * Adapts an already built IServiceProvider to Spectre.Console.Cli, so command types get their
 * constructor dependencies from it. The registration methods do nothing, so every type must come
 * from the provider or be constructible from its services.
 */
using Spectre.Console.Cli;

namespace PelreTo.CLI.Infrastructure;

public sealed class TypeRegistrar : ITypeRegistrar
{
    private readonly IServiceProvider _provider;

    public TypeRegistrar(IServiceProvider provider) => _provider = provider;

    public ITypeResolver Build() => new TypeResolver(_provider);

    public void Register(Type service, Type implementation) { /* not supported */ }
    public void RegisterInstance(Type service, object implementation) { /* not supported */ }
    public void RegisterLazy(Type service, Func<object> factory) { /* not supported */ }
}

public sealed class TypeResolver : ITypeResolver
{
    private readonly IServiceProvider _provider;

    public TypeResolver(IServiceProvider provider) => _provider = provider;

    public object? Resolve(Type? type)
    {
        if (type is null) return null;
        // Unregistered types are created through ActivatorUtilities, which fills constructor
        // parameters from the provider.
        return _provider.GetService(type) ?? Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance(_provider, type);
    }
}
