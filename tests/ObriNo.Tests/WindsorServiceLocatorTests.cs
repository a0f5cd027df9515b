/*
 * Checks that disposing a resolution context from WindsorServiceLocator disposes the transient it
 * resolved exactly once and leaves the singleton undisposed. Counted tallies its Dispose calls so
 * the test can count them.
 */
using System;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using ObriNo.Core.Infrastructure;
using Xunit;

namespace ObriNo.Tests
{
    public class WindsorServiceLocatorTests
    {
        [Fact]
        public void DisposingAContextDisposesItsTransientsOnceAndLeavesTheSingletons()
        {
            using var container = new WindsorContainer();
            container.Register(
                Component.For<Counted>().LifestyleSingleton(),
                Component.For<IDisposable>().ImplementedBy<Counted>().Named("transient").LifestyleTransient());
            var locator = new WindsorServiceLocator(container);

            Counted singleton, transient;
            using (var context = locator.CreateResolutionContext())
            {
                singleton = context.Resolve<Counted>();
                // Resolved through the IDisposable service named "transient", so it is a separate
                // Counted instance from the singleton.
                transient = (Counted)context.Resolve<IDisposable>();
            }

            Assert.Equal(0, singleton.Disposed);
            Assert.Equal(1, transient.Disposed);
        }

        private class Counted : IDisposable
        {
            public int Disposed { get; private set; }

            public void Dispose() => Disposed++;
        }
    }
}
