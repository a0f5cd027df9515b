/*
 * Two fixed lists of named colours for the Xceed colour picker, each built once when the class is
 * first used and then shared by every reader.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;

namespace ObriNo.UI.CommonViewModels
{
    /// <summary>
    /// The colours offered first when picking a class's number plate and number colours.
    /// </summary>
    public static class Colours
    {
        /// <summary>
        /// Seven plate colours, listed with white first.
        /// </summary>
        public static IReadOnlyList<ColorItem> StandardNumberPlateColors { get; } = new[]
        {
            new ColorItem(Colors.White, "White"),
            new ColorItem(Colors.Black, "Black"),
            new ColorItem(Colors.Yellow, "Yellow"),
            new ColorItem(Colors.Red, "Red"),
            new ColorItem(Colors.Blue, "Blue"),
            new ColorItem(Colors.Green, "Green"),
            new ColorItem(Colors.Orange, "Orange")
        };

        /// <summary>
        /// Four text colours, with black and white in the opposite order to the plate list.
        /// </summary>
        public static IReadOnlyList<ColorItem> StandardTextColors { get; } = new[]
        {
            new ColorItem(Colors.Black, "Black"),
            new ColorItem(Colors.White, "White"),
            new ColorItem(Colors.Yellow, "Yellow"),
            new ColorItem(Colors.Red, "Red")
        };
    }
}
