/*
 * Extension methods that plug the Privenex logger provider into logging, either by adding it to an
 * existing factory or by registering PrivenexLoggerFactory as the ILoggerFactory singleton.
 */
using log4net;
using log4net.Config;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System;

namespace ObriNo.Web.Public.Core.Infrastructure.Logging;

public static class PrivenexLoggerExtensions
{
    public static ILoggerFactory AddPrivenexLogging(this ILoggerFactory factory)
    {
        factory.AddProvider(new PrivenexLoggerProvider());
        return factory;
    }

    public static IWebHostBuilder UsePrivenexLogging(this IWebHostBuilder builder)
    {
        if (builder == null)
        {
            // Fails fast on a null builder instead of failing later inside ConfigureServices.
            throw new ArgumentNullException("builder");
        }
        builder.ConfigureServices((context, collection) =>
        {
            // The factory is created on first resolve; because it ignores AddProvider, other
            // providers added to it have no effect.
            collection.AddSingleton<ILoggerFactory>(services =>
            {
                return new PrivenexLoggerFactory();
            });
        });
        return builder;
    }
}
