using System.Windows.Controls;

namespace ObriNo.UI.CommonViews
{
    /// <summary> 
    /// SessionEventView.xaml 的交互逻辑
    /// </summary>
    public partial class SessionEventView : UserControl
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public SessionEventView()
        {
            // Loads the XAML, which declares no child elements, so this view stays empty.
            InitializeComponent();
        }
    }
}
