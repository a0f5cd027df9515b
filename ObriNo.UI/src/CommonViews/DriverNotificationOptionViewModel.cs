/*
 * Data holder for one driver notification option: its type, image, text and a callback taking an
 * int and a string.
 */
using ObriNo.Core.Enums;
using System;

namespace ObriNo.UI.CommonViews
{
    public class DriverNotificationOptionViewModel
    {
        public DriverNotificationType NotificationType { get; set; }

        public string Image { get; set; }

        public string Text { get; set; }

        public Action<int, string> Apply { get; set; }
    }
}
