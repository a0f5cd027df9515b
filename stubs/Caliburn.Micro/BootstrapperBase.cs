// Stand-in for Caliburn.Micro.BootstrapperBase (WPF), which is not served here: hooks the
// application's startup, exit and unhandled-exception events, points IoC at the overridable
// container methods and shows the root view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        protected Application Application { get; set; }

        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            // Unlike the library's Initialize, which adds the assemblies used to locate views and
            // skips its runtime setup in design mode, this stub does neither of these and always
            // runs the setup below.
            PlatformProvider.Current = new XamlPlatformProvider();

            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;

            if (_useApplication)
            {
                Application = Application.Current;
                if (Application != null)
                {
                    PrepareApplication();
                }
            }

            Configure();
        }

        protected virtual void PrepareApplication()
        {
            Application.Startup += OnStartup;
            Application.DispatcherUnhandledException += OnUnhandledException;
            Application.Exit += OnExit;
        }

        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { Activator.CreateInstance(service) };
        }

        protected virtual void BuildUp(object instance)
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Resolves the view model, finds its view by name and shows it as the main window.
        /// </summary>
        protected void DisplayRootViewFor<TViewModel>(IDictionary<string, object> settings = null)
        {
            var windowManager = IoC.GetAllInstances(typeof(IWindowManager)).OfType<IWindowManager>().FirstOrDefault() ?? new WindowManager();
            windowManager.ShowWindow(IoC.GetInstance(typeof(TViewModel), null), null, settings);
        }
    }
}
