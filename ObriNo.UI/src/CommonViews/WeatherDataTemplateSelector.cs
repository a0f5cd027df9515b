/*
 * Picks the weather icon template for a bound value, which may be a Weather value itself or an
 * enum-item wrapper around one. The templates are plain settable properties, so each one shown
 * must be assigned, usually in markup, or that weather shows nothing. Values this selector does
 * not know are left to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// Based on value return the correct weather icon to be displayed.
    /// </summary>
    public class WeatherDataTemplateSelector : DataTemplateSelector
    {

        public DataTemplate NotSetTemplate { get; set; }
        public DataTemplate SunTemplate { get; set; }
        public DataTemplate LightCloudTemplate { get; set; }
        public DataTemplate RainTemplate { get; set; }
        public DataTemplate OvercastTemplate { get; set; }
        public DataTemplate ShowersTemplate { get; set; }
        public DataTemplate SnowTemplate { get; set; }


        public override DataTemplate SelectTemplate(
            object item, DependencyObject container)
        {
            Weather weather;

            // Both a raw Weather and an EnumItemViewModel<Weather> are accepted, so one selector
            // serves single-value displays and lists of enum items.
            if (item is Weather it)
            {
                weather = it;
            }
            else if (item is EnumItemViewModel<Weather> evm)
            {
                weather = evm.Item;
            }
            else
            {
                // Any other item type is left to the base selector instead of being treated as
                // Unknown.
                return base.SelectTemplate(item, container);
            }
            
            switch (weather)
            {
                // Unknown is shown with the not-set icon.
                case Weather.Unknown:
                    return NotSetTemplate;
                case Weather.Sun:
                    return SunTemplate;
                case Weather.LightCloud:
                    return LightCloudTemplate;
                case Weather.Rain:
                    return RainTemplate;
                case Weather.Overcast:
                    return OvercastTemplate;
                case Weather.Showers:
                    return ShowersTemplate;
                // Weather values with no case here, and undefined numeric values, also fall back
                // to the base selector.
                default:
                    return base.SelectTemplate(item, container);
            }
        }

    }
}
