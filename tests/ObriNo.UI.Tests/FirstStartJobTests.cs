using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Startup;
using ObriNo.UI.Shell;
using ObriNo.UI.Shell.Flyouts;
using ObriNoService.Client;
using Privenex.Licencing;
using Privenex.Updater;
using Xunit;
using static ObriNo.UI.Tests.TimingServiceCollection;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The first start on a local service: the startup shows first-time setup, the user finishes
    /// it, the shell opens the modules, and the next start goes straight to them.
    /// </summary>
    [Collection(TimingServiceCollection.Name)]
    public class FirstStartJobTests
    {
        private readonly ITimingServiceClient _client;

        public FirstStartJobTests(ServiceFixture service)
        {
            _client = service.Client;
        }

        [Fact]
        public async Task FinishedFirstTimeSetup_OpensTheModulesAndIsNotOfferedAgain()
        {
            // What the client's bootstrapper registers for the shell and its first screens, without
            // the WPF dispatcher; the shell's types get their services as its namespace scan gives them.
            var container = new WindsorContainer();
            container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel, allowEmptyCollections: true));
            container.Register(
                Component.For<ILogger>().Instance(NullLogger.Instance),
                Component.For<ITimingServiceClient>().Instance(_client),
                Component.For<IServiceLocator>().Instance(new WindsorServiceLocator(container)),
                Component.For<IDispatcherScheduler>().Instance(new DispatchedSchedulerWrapper(ImmediateScheduler.Instance)),
                Component.For<IMessenger>().ImplementedBy<ReactiveMessenger>(),
                Component.For<ITimingSettings>().ImplementedBy<TimingSettings>(),
                Component.For<ISystemSettings>().ImplementedBy<SystemSettings>(),
                Component.For<IProcessMonitor>().ImplementedBy<ProcessMonitor>(),
                Component.For<IDialog>().ImplementedBy<Dialog>(),
                Component.For<IServiceDiscoveryClient>().ImplementedBy<WebSocketDiscoveryClient>(),
                Component.For<IUpdateProcessor>().ImplementedBy<UpdateProcessor>().DependsOn(Dependency.OnValue("appType", ApplicationType.TimingUi)),
                Component.For<ILicense>().ImplementedBy<RhinoLicense>().DependsOn(Dependency.OnValue("legacyFileName", "license.xml"),
                    Dependency.OnValue("fileName", "timinglicence.dat"), Dependency.OnValue("licenceType", LicenceType.Timing)),
                Component.For<ILicenceServiceClient>().ImplementedBy<LicenceServiceClient>().DependsOn(Dependency.OnValue("db", "sqlite")),
                Component.For<IStartupViewModel>().ImplementedBy<StartupViewModel>(),
                Component.For<FirstTimeSetupViewModel>().LifestyleTransient(),
                Component.For<ILicenseFlyoutViewModel>().ImplementedBy<LicenseFlyoutViewModel>(),
                Component.For<IReleaseInfoFlyoutViewModel>().ImplementedBy<ReleaseInfoFlyoutViewModel>(),
                TimingControlJobTests.Control(),
                Classes.From(typeof(ShellViewModel), typeof(ModulesViewModel), typeof(ServerStatusViewModel), typeof(MessagingService)).Pick()
                    .WithServiceDefaultInterfaces().ConfigureFor<ModulesViewModel>(c => c.Forward<IAppViewModel>()));
            var shell = (ShellViewModel)container.Resolve<IShell>();

            // As the startup opens it on a local service's first run. The shell itself is not
            // activated: its startup screen checks the licence first, and no licence is valid here.
            shell.ActivateItem<FirstTimeSetupViewModel>();
            await Until(() => shell.ActiveItem is FirstTimeSetupViewModel, "first-time setup to open");
            ((FirstTimeSetupViewModel)shell.ActiveItem).SkipSetup();

            await Until(() => shell.ActiveItem is ModulesViewModel, "the modules to open");
            Assert.Same(container.Resolve<IAppViewModel>(), shell.ActiveItem);
            var nextStart = new TimingSettings(_client, NullLogger.Instance);
            await Until(() =>
            {
                nextStart.Load().GetAwaiter().GetResult();
                return !nextStart.IsfirstRun;
            }, "the finished setup to be saved");
        }
    }
}
