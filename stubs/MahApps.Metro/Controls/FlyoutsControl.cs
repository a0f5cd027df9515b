// Stand-in for MahApps.Metro.Controls.FlyoutsControl (not served here): lists its items as
// Flyouts laid over one another, each item the content of its flyout shown through ItemTemplate.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class FlyoutsControl : ItemsControl
    {
        public FlyoutsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new Flyout();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is Flyout;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            // WPF gives a headed container the item template as its header template; here the
            // template shows the item as the flyout's content, and the header stays as set.
            if (element is Flyout flyout && !ReferenceEquals(item, flyout))
            {
                flyout.ClearValue(HeaderedContentControl.HeaderTemplateProperty);
                flyout.ContentTemplate = ItemTemplate;
            }
        }
    }
}
