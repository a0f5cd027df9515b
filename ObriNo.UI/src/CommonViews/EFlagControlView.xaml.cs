using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// EFlagControlView.xaml 的交互逻辑
    /// </summary>
    public partial class EFlagControlView : UserControl
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public EFlagControlView()
        {
            // Creates the named elements; Caliburn.Micro conventions match them by x:Name, so
            // renaming breaks binding.
            InitializeComponent();
        }
    }
}
