/*
 * Sets up and runs the WPF desktop application on top of Caliburn.Micro, with a Castle Windsor
 * container supplying every service and view model. The constructor's Initialize makes the
 * framework call Configure, which adds custom binding conventions and then registers services, so
 * the container is filled before anything is resolved. GetInstance and GetAllInstances route the
 * framework's lookups to that container. OnStartup sets the culture, applies the theme and shows
 * the IShell root view. Unhandled exceptions from both the dispatcher and the AppDomain are
 * logged. OnExit then tears down the process monitor, the serial port monitor and the power
 * manager.
 */
using Privenex.Licencing;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Infrastructure.ServiceDiscovery;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Controls;
using ObriNo.Core.UI.Converters;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews;
using ObriNo.UI.Controls;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events.EventTypes;
using ObriNo.UI.Modules.Events.Templates;
using ObriNo.UI.Shell;
using ObriNo.UI.Shell.Flyouts;
using Privenex.Updater;
using Caliburn.Micro;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using log4net.Config;
using MahApps.Metro.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Markup;
using System.Windows.Threading;
using ICommand = System.Windows.Input.ICommand;
using LogManager = log4net.LogManager;
using EventTrigger = System.Windows.Interactivity.EventTrigger;

namespace ObriNo.UI
{
    public class Bootstrapper : BootstrapperBase
    {
        /// <summary>
        /// Created in Configure and read by GetInstance, GetAllInstances, OnStartup and OnExit, so
        /// none of these can run before Configure.
        /// </summary>
        private WindsorContainer _container;
        /// <summary>
        /// Created in OnStartup after the shell is shown and disposed at the end of OnExit.
        /// </summary>
        private PowerManager _powerManager;

        public Bootstrapper()
            : base(true)
        {
            // The framework's startup calls PrepareApplication and Configure from here, so the
            // Dispatcher.CurrentDispatcher values captured in Configure belong to the thread that
            // constructs the bootstrapper.
            Initialize();
        }

        protected override void Configure()
        {
            AddCustomConventions();

            _container = new WindsorContainer();
            {
                // With allowEmptyCollections set to false, a collection dependency is only
                // satisfied when at least one matching component is registered.
                _container.Kernel.Resolver.AddSubResolver(new Castle.MicroKernel.Resolvers.SpecializedResolvers.CollectionResolver(_container.Kernel, allowEmptyCollections: false));
                _container.AddFacility<PrivenexLoggerFacility>();

                // Transient, so each resolution builds its own logger, named after the
                // implementation type on the creation context's handler.
                _container.Register(Component.For<ILogger>().UsingFactoryMethod((t, s) => Log4NetLogger.LoggerFor(s.Handler.ComponentModel.Implementation)).LifestyleTransient());

                // Removing this inspector stops Windsor from treating settable properties as
                // optional dependencies, so components get their services only through
                // constructors.
                _container.Kernel.ComponentModelBuilder.RemoveContributor(_container.Kernel.ComponentModelBuilder.Contributors.OfType<Castle.MicroKernel.ModelBuilder.Inspectors.PropertiesDependenciesModelInspector>().Single());

                _container.Register(Component.For<IWindsorContainer>().Instance(_container));
                // log4net is configured before the first log call just below, so the startup
                // banner reaches the configured appenders.
                XmlConfigurator.Configure();

                LogManager.GetLogger(GetType()).InfoFormat("========== Starting {0}, Version [{1}] ==========", "ObriNo.UI", Assembly.GetEntryAssembly().GetName().Version);

                var sl = new WindsorServiceLocator(_container);
                ServiceLocator.SetCurrentServiceLocator(() => sl);

                _container.Register(Component.For<IServiceLocator>().Instance(sl));

                var dbFlagFilePath = PrivenexFolders.GetAppDataPath("usesqlserver");
                // The mere existence of the flag file in the app data folder picks the database;
                // its contents are never read. Example: with no file, "sqlite" is passed to the
                // licence service client.
                var db = File.Exists(dbFlagFilePath) ? "sqlserver" : "sqlite";

                _container.Register(Component.For<ILicense>().ImplementedBy<RhinoLicense>()
                    .DependsOn(Dependency.OnValue("legacyFileName", "license.xml"))
                    .DependsOn(Dependency.OnValue("fileName", "timinglicence.dat"))
                    .DependsOn(Dependency.OnValue("licenceType", LicenceType.Timing))
                    .LifeStyle.Singleton);

                _container.Register(Component.For<ILicenceServiceClient>().ImplementedBy<LicenceServiceClient>()
                    .DependsOn(Dependency.OnValue("db", db))
                    .LifeStyle.Singleton);

                _container.Register(Component.For<IProcessMonitor>().ImplementedBy<ProcessMonitor>().LifeStyle.Singleton);
                _container.Register(Component.For<ISerialPortMonitor>().ImplementedBy<SerialPortMonitor>().LifeStyle.Singleton);

                _container.Register(Component.For<ObriNoService.Client.ITimingServiceClient>().ImplementedBy<ObriNoService.Client.TimingServiceClient>().DependsOn(Dependency.OnValue("appName", "TimingUI")).LifeStyle.Singleton);
                _container.Register(Component.For<IMessenger>().ImplementedBy<ReactiveMessenger>().LifeStyle.Singleton);
                _container.Register(Component.For<IDispatcherScheduler>().Instance(new DispatchedSchedulerWrapper(new DispatcherScheduler(Dispatcher.CurrentDispatcher, DispatcherPriority.Background))).LifeStyle.Singleton);

                _container.Register(Component.For<IDispatcher>().Instance(new DispatcherWrapper(Dispatcher.CurrentDispatcher)).LifeStyle.Singleton);
                _container.Register(Component.For<IThemeManager>().ImplementedBy<ThemeManager>().LifeStyle.Singleton);
                _container.Register(Component.For<ISystemSettings>().ImplementedBy<SystemSettings>().LifeStyle.Singleton);
                _container.Register(Component.For<ITimingSettings>().ImplementedBy<TimingSettings>().LifeStyle.Singleton);
                _container.Register(Component.For<IMaintenanceUser>().ImplementedBy<MaintenanceUser>().LifeStyle.Singleton);
                _container.Register(Component.For<IDialog>().ImplementedBy<ObriNo.Core.UI.Infrastructure.Dialog>().LifeStyle.Singleton);
                _container.Register(Component.For<IKeyHandler>().Instance(KeyHandler.Instance).LifeStyle.Singleton);
                _container.Register(Component.For<ObriNoService.Client.IServiceDiscoveryClient>().ImplementedBy<ObriNoService.Client.WebSocketDiscoveryClient>().LifeStyle.Singleton);
                _container.Register(Component.For<IUpdateProcessor>().ImplementedBy<UpdateProcessor>().DependsOn(Dependency.OnValue("appType", ApplicationType.TimingUi)).LifeStyle.Singleton);
                _container.Register(Component.For<IWindowManager>().ImplementedBy<WindowManager>().LifestyleSingleton());
                // Scanned registrations follow. Windsor rejects a second registration of the same
                // type, which is why the scans below exclude types that another registration
                // already covers.
                _container.Register(Component.For<IEventAggregator>().ImplementedBy<EventAggregator>().LifestyleSingleton());
                // Everything in the shell namespace is a singleton, so the one IShell shown at
                // startup is also what later resolutions return. The module host is also the
                // IAppViewModel that startup activates.
                _container.Register(Classes.FromThisAssembly().InSameNamespaceAs<IShell>().WithServiceDefaultInterfaces()
                    .ConfigureFor<ModulesViewModel>(c => c.Forward<IAppViewModel>()).LifestyleSingleton());
                // This scan does not include sub-namespaces, so these types are registered as
                // transient, separate from the shell singletons.
                _container.Register(Classes.FromThisAssembly().InSameNamespaceAs<ILicenseFlyoutViewModel>().WithServiceDefaultInterfaces().LifestyleTransient());
                _container.Register(Classes.FromThisAssembly().InSameNamespaceAs<Modules.TimingControl.ITimingControlViewModel>().WithServiceDefaultInterfaces().LifestyleTransient());
                // Event and template view models are registered later by their own type, and the
                // timing-control namespace was registered above. All three are left out here so no
                // type is registered twice.
                _container.Register(Classes.FromThisAssembly()
                    .InNamespace("ObriNo.UI.Modules", true)
                    .Unless(x => typeof(IEventViewModel).IsAssignableFrom(x) || typeof(ITemplateViewModel).IsAssignableFrom(x)
                        || x.Namespace == typeof(Modules.TimingControl.ITimingControlViewModel).Namespace)
                    .WithServiceDefaultInterfaces().LifestyleTransient());

                _container.Register(Classes.FromThisAssembly()
                    .InNamespace("ObriNo.UI.CommonViews", true)
                    .Unless(x => typeof(IEventViewModel).IsAssignableFrom(x) || typeof(MergeViewModel).IsAssignableFrom(x))
                    .WithServiceDefaultInterfaces().LifestyleTransient());

                _container.Register(Classes.FromThisAssembly()
                    .InNamespace("ObriNo.UI.GridWizard", true)
                    .Unless(x => typeof(IEventViewModel).IsAssignableFrom(x) || typeof(MergeViewModel).IsAssignableFrom(x))
                    .WithServiceDefaultInterfaces().LifestyleTransient());

                // MergeViewModel is left out of both namespace scans and registered here alone as
                // a singleton, so every consumer shares one instance.
                _container.Register(Component.For<MergeViewModel>().ImplementedBy<MergeViewModel>().LifestyleSingleton());




                // These are registered by concrete type only, not by interface, so callers resolve
                // a specific event view model class.
                _container.Register(Classes.FromThisAssembly()
                    .Where(x => typeof(IEventViewModel).IsAssignableFrom(x)).WithService.Self().LifestyleTransient());

                _container.Register(Classes.FromThisAssembly()
                    .Where(x => typeof(ITemplateViewModel).IsAssignableFrom(x)).WithService.Self().LifestyleTransient());


            }

        }

        private static void AddCustomConventions()
        {
            // The previous converter function is captured so that any property type not handled
            // here still gets the framework's default converter.
            var defaultApplyConverterFunc = ConventionManager.ApplyValueConverter;
            ConventionManager.ApplyValueConverter = (binding, bindableProperty, property) =>
            {
                if (typeof(TimeStamp).IsAssignableFrom(property.PropertyType))
                {
                    binding.Converter = TimeStampConverter.Instance;
                }
                else if (typeof(TimeStamp?).IsAssignableFrom(property.PropertyType))
                {
                    binding.Converter = TimeStampConverter.Instance;
                }
                else
                {
                    defaultApplyConverterFunc(binding, bindableProperty, property);
                }
            };

            // Turns message text into a method name. The leading "Action" is stripped and the
            // result trimmed, so "Action Save" and "ActionSave" both give "Save". Exceptions are
            // logged through the callback with the target's text.
            Parser.InterpretMessageText = (target, text) =>
            {
                return new LoggingActionMessage(ex => LogManager.GetLogger(typeof(LoggingActionMessage)).Error($"Exception in SilentActionMessage target:{target?.ToString()}", ex))
                { MethodName = Regex.Replace(text, "^Action", string.Empty).Trim() };
            };

            // Logs failures of coroutines started by actions; when there is no error, nothing is
            // logged.
            Coroutine.Completed += (s, a) =>
            {
                if (a.Error != null)
                {
                    LogManager.GetLogger(typeof(LoggingActionMessage)).Error("exception while invoking ActionMessage", a.Error);
                }
            };

            ConventionManager.AddElementConvention<DurationControl>(DurationControl.SelectedDurationProperty, "SelectedDuration", "SelectedDurationChanged");
            ConventionManager.AddElementConvention<Xceed.Wpf.Toolkit.DateTimeUpDown>(Xceed.Wpf.Toolkit.Primitives.UpDownBase<DateTime?>.ValueProperty, "Value", "ValueChanged");
            ConventionManager.AddElementConvention<NumericUpDown>(NumericUpDown.ValueProperty, "Value", "ValueChanged");
            ConventionManager.AddElementConvention<ToggleSwitch>(ToggleSwitch.IsCheckedProperty, "IsChecked", "IsCheckedChanged");

            // ItemsSource binds to the property named after the element. Example: an element named
            // "Drivers" binds ItemsSource to Drivers.
            ConventionManager.AddElementConvention<MultiSelectComboBox>(MultiSelectComboBox.ItemsSourceProperty, "DataContext", "Loaded")
              .ApplyBinding = delegate (Type viewModelType, string path, PropertyInfo property, FrameworkElement element, ElementConvention convention)
              {
                  ConventionManager.SetBinding(viewModelType, path, property, element, convention, MultiSelectComboBox.ItemsSourceProperty);
                  // Its ticks go to the view model's Selected{Name} list, where it has one.
                  var selectedProperty = ConventionManager.GetPropertyCaseInsensitive(viewModelType, "Selected" + path);
                  if (selectedProperty != null)
                  {
                      // SelectedItems binds to the property found, so in that example the view
                      // model's SelectedDrivers property receives the ticked items.
                      ConventionManager.SetBinding(viewModelType, selectedProperty.Name, selectedProperty, element, convention, MultiSelectComboBox.SelectedItemsProperty);
                  }
                  // Returning true reports the element as bound even when no Selected property
                  // exists.
                  return true;
              };

            // These bind by name prefix or suffix: an element named "Save" gets Visibility from
            // ShowSave and IsEnabled from EnableSave. A toggle button named "Fast" gets IsChecked
            // from FastSelected. Each call stacks another wrapper around the binder delegates.
            AddBindingConvention<UIElement>(UIElement.VisibilityProperty, "Visibility", "VisibilityChanged", fe => $"Show{fe.Name}");
            AddBindingConvention<UIElement>(UIElement.IsEnabledProperty, "IsEnabled", "IsEnabledChanged", fe => $"Enable{fe.Name}");
            AddBindingConvention<System.Windows.Controls.Primitives.ToggleButton>(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, "IsChecked", "Checked", fe => $"{fe.Name}Selected");

            // Gives the pressed Key for key events; for any other event args it is null.
            MessageBinder.SpecialValues.Add("$pressedkey", (context) =>
            {
                return (context.EventArgs as KeyEventArgs)?.Key;
            });

            MessageBinder.SpecialValues.Add("$securePassword", (context) =>
            {
                // The value is null when the source is not a PasswordBox.
                var passwordBox = context.Source as PasswordBox;
                return passwordBox?.SecurePassword;
            });
        }

        private static void AddBindingConvention<TElement>(DependencyProperty bindableProperty,string parameterProperty, string eventName, Func<FrameworkElement, string> boundPropertySelector)
            where TElement : UIElement
        {
            // Its trigger and parameter settings only matter if this convention is used for
            // actions; here it serves to supply the bindable dependency property.
            var convention = new ElementConvention
            {
                ElementType = typeof(TElement),
                GetBindableProperty = element => bindableProperty,
                ParameterProperty = parameterProperty,
                CreateTrigger = () => new EventTrigger { EventName = eventName }
            };

            // Each wrapper runs this convention and then the previously installed delegate, so
            // conventions from earlier calls still run. The element list handed on is unchanged.
            Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> baseBindProperties = ViewModelBinder.BindProperties;
            ViewModelBinder.BindProperties = (frameWorkElements, viewModel) =>
            {
                BindProperties(frameWorkElements, viewModel, boundPropertySelector, convention);

                return baseBindProperties(frameWorkElements, viewModel);
            };

            Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> baseBindActions = ViewModelBinder.BindActions;
            // BindActions is wrapped as well because it runs first and may drop elements that
            // matched an action method from the list later passed to BindProperties; hooking both
            // makes those elements still get the convention.
            ViewModelBinder.BindActions = (frameWorkElements, viewModel) =>
            {
                BindProperties(frameWorkElements, viewModel, boundPropertySelector, convention);

                return baseBindActions(frameWorkElements, viewModel);
            };

        }

        private static void BindProperties(IEnumerable<FrameworkElement> frameWorkElements, Type viewModel, Func<FrameworkElement, string> boundPropertySelector, ElementConvention convention)
        {
            foreach (var element in frameWorkElements)
            {
                var boundPropertyName = boundPropertySelector(element);
                // The lookup ignores case; elements whose derived name has no matching property
                // are skipped.
                var property = ConventionManager.GetPropertyCaseInsensitive(viewModel, boundPropertyName);
                if (property != null)
                {
                    // An existing binding on the element is kept, so an explicit binding in XAML
                    // wins over this convention.
                    ConventionManager.SetBindingWithoutBindingOverwrite(viewModel, boundPropertyName, property, element, convention, convention.GetBindableProperty(element));
                }
            }
        }

        protected override object GetInstance(Type serviceType, string key)
        {
            // An empty key resolves by type alone; otherwise the key is used as the component
            // name.
            if (string.IsNullOrEmpty(key))
            {
                return _container.Resolve(serviceType);
            }

            return _container.Resolve(key, serviceType);
        }

        protected override IEnumerable<object> GetAllInstances(Type serviceType)
        {
            // The collection is cast to object because the framework expects that element type.
            return _container.ResolveAll(serviceType).Cast<object>();
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            var currentCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
            // New threads default to the user's culture, and overriding LanguageProperty makes WPF
            // bindings format with it instead of the framework's en-US default.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(currentCulture);
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(currentCulture);
            FrameworkElement.LanguageProperty.OverrideMetadata(
                        typeof(FrameworkElement),
                        new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(currentCulture)));

            var themeManager = (GetInstance(typeof(IThemeManager), null) as IThemeManager);
            // The theme is initialised before the root view is shown, so the shell opens already
            // themed.
            themeManager.Initialise(Application);

            // IShell is registered as a singleton, so this is the same instance returned by later
            // resolutions.
            DisplayRootViewFor<IShell>();

            _powerManager = new PowerManager(PowerManager.ExecutionState.DisplayRequired | PowerManager.ExecutionState.SystemRequired, true);

            var psm = _container.Resolve<ISerialPortMonitor>();
            // The serial port monitor is only initialised after the shell is on screen.
            psm.Initialize();
        }

        protected override void PrepareApplication()
        {
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs args)
            {
                // ExceptionObject need not be an Exception; in that case the cast yields null and
                // LogError writes nothing.
                LogError(args.ExceptionObject as Exception);
            };

            base.PrepareApplication();
        }

        protected override void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogError(e.Exception);
            // The exception is logged before the base handler runs, so it is recorded whatever the
            // base decides about handling it.
            base.OnUnhandledException(sender, e);
        }

        private void LogError(Exception e)
        {
            if (e != null)
            {
                LogManager.GetLogger(GetType()).Fatal("An undndled error occurred.", e);
            }
        }

        protected override void OnExit(object sender, EventArgs e)
        {
            var args = e as ExitEventArgs;
            // A null argument is treated as exit code 0.
            var exitCode = e == null ? 0 : args.ApplicationExitCode;
            LogManager.GetLogger(GetType()).Info($"========== Shutting down ({exitCode}) ==========");

            // Framework shutdown runs first; the monitors below are cleaned up afterwards.
            base.OnExit(sender, e);

            var processMonitor = _container.Resolve<IProcessMonitor>();

            // Only exit codes above 2 call ShutDown on the process monitor; DetachAll runs in
            // every case.
            if (exitCode > 2)
            {
                processMonitor.ShutDown();
            }

            processMonitor.DetachAll();

            _container.Resolve<ISerialPortMonitor>().SafeDispose();

            _powerManager.SafeDispose();
        }

    }
}
