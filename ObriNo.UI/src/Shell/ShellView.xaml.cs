/*
 * Main window that registers itself with dialog and key handling, shows the executing assembly's
 * version, keeps Topmost forced off, and recomputes Scale on each resize by comparing its size
 * with a 1920 by 1080 layout.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Shell
{
    public partial class ShellView : MetroWindow
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(ShellView), new PropertyMetadata(0.0));

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }
        
        private string _buildNumber;
        private readonly double _requiredHeight = 1080;
        private readonly double _requiredWidth = 1920;
        public ShellView()
        {
            InitializeComponent();
            Core.UI.Infrastructure.Dialog.RegisterWindow(this);
            Infrastructure.KeyHandler.Instance.Initialize(this);

            _buildNumber = string.Format("V{0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            BuildInfo.Text = _buildNumber;

            this.SizeChanged += OnSizeChanged;

            FixTopMostBugInMahapps();
        }

        private void FixTopMostBugInMahapps()
        {
            var topMostDescriptor = DependencyPropertyDescriptor.FromProperty(Window.TopmostProperty, typeof(MetroWindow));
            // Any later change of Topmost on this window runs ResetTopMost, which sets it back to
            // false, so the window cannot stay topmost.
            topMostDescriptor?.AddValueChanged(this, ResetTopMost);

            void ResetTopMost(object sender, EventArgs args)
            {
                if (Topmost)
                    Topmost = false;
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double scaleFactorY = ActualHeight / _requiredHeight, scaleFactorX = ActualWidth / _requiredWidth;
            double rawScale = Math.Min(scaleFactorY, scaleFactorX);

            double scaleAdjustment = 0.05;
            // Shrinks the shortfall below 1 by a factor of 1.25 and snaps the result to 0.05
            // steps; for 1440x900, raw 0.75 gives 1 - 0.25/1.25 = 0.8, while larger windows cap at
            // 1.
            double steppedScale = Math.Round(Math.Min(1, 1 - (1 - rawScale) / 1.25) / scaleAdjustment) * scaleAdjustment;
            // Small windows still get a Scale of at least 0.75.
            Scale = Math.Max(0.75, steppedScale);
        }
    }
}
