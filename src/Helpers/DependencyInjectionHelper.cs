using Data.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Updater.Abstractions;
using Updater.Services;

namespace Updater.Helpers;

/// <summary>
/// Static class for managing Dependency Injection (DI) container and service resolution.
/// </summary>
public static class DependencyInjectionHelper
{
    /// <summary>
    /// Stays null until Initialize runs, and every getter checks for that.
    /// </summary>
    private static IServiceProvider _serviceProvider;

    /// <summary>
    /// Initializes the Dependency Injection container with necessary services.
    /// </summary>
    public static void Initialize()
    {
       var collection = new ServiceCollection();

       // These are two separate registrations, so IConsoleLogger and ILoggerService each resolve
       // to their own ConsoleLogger singleton, not a shared one.
       collection.AddSingleton<IConsoleLogger, ConsoleLogger>();
       collection.AddSingleton<ILoggerService, ConsoleLogger>();
       collection.AddSingleton<IShowMessageHandler, ConsoleLoggingMessageHandler>();
       collection.AddSingleton<IMainAppHandler, MainHandler>();
       // Scoped, so GetScopedService gives a fresh client per call, while GetService resolves it
       // from the root provider.
       collection.AddScoped<IExternalServiceClient, Data.ExternalServiceClients.RepositoryExternalServiceClient>();

       _serviceProvider = collection.BuildServiceProvider();
    }

    /// <summary>
    /// Gets a service of type T from the DI container.
    /// </summary>
    /// <typeparam name="T">The type of service to retrieve.</typeparam>
    /// <returns>The requested service instance.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the DI container has not been initialized.</exception>
    public static T GetService<T>()
    {
       // Guards against use before Initialize, which would otherwise throw a
       // NullReferenceException.
       if (_serviceProvider == null)
       {
          throw new InvalidOperationException("DI container has not been initialized. Call DependencyInjectionHelper.Initialize before using it.");
       }

       // The container returns null for an unregistered type, and the null-forgiving operator
       // hides that from callers.
       return _serviceProvider.GetService<T>()!;
    }

    /// <summary>
    /// Gets a service of type T from a newly created scope of the DI container.
    /// </summary>
    /// <typeparam name="T">The type of service to retrieve.</typeparam>
    /// <returns>The requested service instance.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the DI container has not been initialized.</exception>
    public static T GetScopedService<T>()
    {
       if (_serviceProvider == null)
       {
          throw new InvalidOperationException("DI container has not been initialized. Call DependencyInjectionHelper.Initialize before using it.");
       }

       // Each call creates a new scope and never disposes it.
       return _serviceProvider.CreateScope().ServiceProvider.GetService<T>()!;
    }
}
