// Stand-in for Caliburn.Micro actions (WPF) - ActionMessage, ActionExecutionContext, Parser and
// MessageBinder - which are not served here: an action message runs the method named MethodName
// of the nearest data context up the element tree that has it; a method returning a Task runs as
// a coroutine, so its failure is reported through Coroutine.Completed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public class ActionExecutionContext
    {
        public ActionMessage Message { get; set; }

        public FrameworkElement Source { get; set; }

        public object EventArgs { get; set; }

        public object Target { get; set; }

        public DependencyObject View { get; set; }

        public MethodInfo Method { get; set; }
    }

    public class ActionMessage : TriggerAction<FrameworkElement>
    {
        public string MethodName { get; set; }

        /// <summary>
        /// The texts of the arguments given with the message (Message.Attach).
        /// </summary>
        public List<string> Parameters { get; } = new List<string>();

        protected override void Invoke(object eventArgs)
        {
            // As the library finds the target: an action in an item template reaches the screen
            // that holds the list.
            object target = null;
            MethodInfo method = null;
            for (var element = AssociatedObject; element != null && method == null; element = (VisualTreeHelper.GetParent(element) ?? element.Parent) as FrameworkElement)
            {
                target = element.DataContext;
                method = target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => string.Equals(m.Name, MethodName, StringComparison.OrdinalIgnoreCase));
            }

            if (method == null)
            {
                return;
            }

            var context = new ActionExecutionContext
            {
                Message = this,
                Source = AssociatedObject,
                EventArgs = eventArgs,
                Target = target,
                View = AssociatedObject,
                Method = method
            };

            var parameters = method.GetParameters()
                .Select((p, i) => i < Parameters.Count ? MessageBinder.Bind(context, Parameters[i]) : MessageBinder.Bind(context, p)).ToArray();
            var result = method.Invoke(target, parameters);

            if (result is Task task)
            {
                IEnumerable<IResult> results = new IResult[] { new TaskResult(task) };
                Coroutine.BeginExecute(results.GetEnumerator(), new CoroutineExecutionContext { Source = AssociatedObject, View = AssociatedObject, Target = target });
            }
        }
    }

    public static class Parser
    {
        /// <summary>
        /// Makes the action for a message text; by default the text, less a leading "Action",
        /// names the method.
        /// </summary>
        public static Func<DependencyObject, string, System.Windows.Interactivity.TriggerAction> InterpretMessageText = (target, text) =>
            new ActionMessage { MethodName = Regex.Replace(text, "^Action", string.Empty).Trim() };
    }

    public static class MessageBinder
    {
        /// <summary>
        /// Values a parameter gets by its name with a leading $ (case ignored).
        /// </summary>
        public static readonly Dictionary<string, Func<ActionExecutionContext, object>> SpecialValues =
            new Dictionary<string, Func<ActionExecutionContext, object>>(StringComparer.OrdinalIgnoreCase)
            {
                { "$eventArgs", c => c.EventArgs },
                { "$dataContext", c => c.Source?.DataContext },
                { "$source", c => c.Source },
                { "$executionContext", c => c },
                { "$view", c => c.View }
            };

        /// <summary>
        /// A given argument: a special value by its name, otherwise its text.
        /// </summary>
        internal static object Bind(ActionExecutionContext context, string text)
        {
            return SpecialValues.TryGetValue(text, out var special) ? special(context) : text;
        }

        internal static object Bind(ActionExecutionContext context, ParameterInfo parameter)
        {
            if (parameter.ParameterType == typeof(ActionExecutionContext))
            {
                return context;
            }

            if (context.EventArgs != null && parameter.ParameterType.IsInstanceOfType(context.EventArgs))
            {
                return context.EventArgs;
            }

            if (SpecialValues.TryGetValue("$" + parameter.Name, out var special))
            {
                return special(context);
            }

            // A parameter named as an element of the view takes that element's parameter value
            // (a list's selected item, a text box's text).
            if (context.Source?.FindName(parameter.Name) is FrameworkElement element
                && ConventionManager.GetElementConvention(element.GetType())?.ParameterProperty is string property)
            {
                return element.GetType().GetProperty(property)?.GetValue(element);
            }

            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }

            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }
    }
}
