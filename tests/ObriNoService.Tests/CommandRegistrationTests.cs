/*
 * Checks that the work behind every command class can be built from the container the bootstrapper
 * makes. It reflects over the service assembly for concrete sub-commands with a parameterless
 * constructor. For each one it climbs to CommandBase<,,> and takes the third type argument as the
 * work type. It then resolves a named logger, the instrumentation and that work type in a fresh
 * resolution context, collecting every failure so that all of them show in a single assertion
 * message.
 */
using System;
using System.IO;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Command;
using RaceManagement.Core.Infrastructure;
using SuperSocket.WebSocket;
using SuperSocket.WebSocket.SubProtocol;
using Xunit;

namespace ObriNoService.Tests
{
    /// <summary>
    /// Every command the server loads can build its work from the container the program builds.
    /// </summary>
    public class CommandRegistrationTests
    {
        [Fact]
        public void EveryCommandImpl_ResolvesFromTheServiceContainer()
        {
            // A new folder per run keeps the database path apart from other runs.
            var folder = Path.Combine(Path.GetTempPath(), "ObriNoService.Tests", Guid.NewGuid().ToString("N"));
            using var container = new Bootstrapper().CreateContainer(Path.Combine(folder, "timing.db3"));

            // The commands the server's own sub protocol loads, and the work each resolves per request.
            var impls = typeof(Bootstrapper).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                            && typeof(ISubCommand<WebSocketSession>).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t =>
                {
                    var b = t.BaseType;
                    // Climbs the base types until it reaches the closed CommandBase<,,>.
                    while (!(b.IsGenericType && b.GetGenericTypeDefinition() == typeof(CommandBase<,,>)))
                    {
                        b = b.BaseType;
                    }

                    // The third type argument is the per-request work type; Distinct on the next
                    // step resolves a work type shared by several commands only once.
                    return b.GetGenericArguments()[2];
                })
                .Distinct()
                .ToList();
            // Picks the generic Resolve overload that takes one parameter, so it can be closed
            // over a work type that is known only at run time.
            var resolve = typeof(IResolutionContext).GetMethods()
                .Single(m => m.Name == nameof(IResolutionContext.Resolve) && m.IsGenericMethod && m.GetParameters().Length == 1);

            var failures = impls.Select(impl =>
            {
                using var context = ServiceLocator.Current.CreateResolutionContext();
                try
                {
                    // Resolves what a request would need: a logger named after the work type, then
                    // the instrumentation.
                    context.Resolve<ILogger>(new NamedParameter<string>(impl.FullName));
                    context.Resolve<IInstrumentation>();
                    resolve.MakeGenericMethod(impl).Invoke(context, new object[] { new TypedParameter<WebSocketSession>(new WebSocketSession()) });
                    return null;
                }
                catch (Exception ex)
                {
                    // Invoke wraps a resolve failure in another exception, so the inner message is
                    // used when there is one. Its lines are joined into one line per failure.
                    return impl.Name + ": " + string.Join(" ", (ex.InnerException ?? ex).Message.Split('\n').Select(l => l.Trim()));
                }
            }).Where(f => f != null).ToList();

            // Guards against the type query finding too few commands, which would let the check
            // pass with almost nothing tested.
            Assert.True(impls.Count > 100, "Only " + impls.Count + " commands found");
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }
    }
}
