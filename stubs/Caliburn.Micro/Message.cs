// Stand-in for Caliburn.Micro.Message (WPF), which is not served here: the attached Attach text
// "Method(args)" runs the method on the event of the element's convention, and
// "[Event Name] = [Action Method(args)]" on the named event; each argument is a special value
// such as $dataContext.
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interactivity;

namespace Caliburn.Micro
{
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        public static string GetAttach(DependencyObject d)
        {
            return (string)d.GetValue(AttachProperty);
        }

        public static void SetAttach(DependencyObject d, string value)
        {
            d.SetValue(AttachProperty, value);
        }

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            var match = Regex.Match((string)args.NewValue ?? string.Empty, @"^\s*(?:\[Event\s+(\w+)\]\s*=\s*\[Action\s+)?(\w+)\s*(?:\((.*)\))?\s*\]?\s*$");
            if (!match.Success)
            {
                return;
            }

            var trigger = match.Groups[1].Success
                ? new System.Windows.Interactivity.EventTrigger { EventName = match.Groups[1].Value }
                : ConventionManager.GetElementConvention(d.GetType()).CreateTrigger();
            var action = Parser.InterpretMessageText(d, match.Groups[2].Value);
            if (action is ActionMessage message)
            {
                message.Parameters.AddRange(match.Groups[3].Value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0));
            }

            trigger.Actions.Add(action);
            Interaction.GetTriggers(d).Add(trigger);
        }
    }
}
