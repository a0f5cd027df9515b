// Stand-in for System.Windows.Interactivity.Interaction (not served here): the attached lists of
// behaviours and triggers of an element; adding to a list attaches the item to the element.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace System.Windows.Interactivity
{
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(ObservableCollection<Behavior>), typeof(Interaction), new PropertyMetadata(null));

        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(ObservableCollection<TriggerBase>), typeof(Interaction), new PropertyMetadata(null));

        public static ObservableCollection<Behavior> GetBehaviors(DependencyObject obj)
        {
            var behaviors = (ObservableCollection<Behavior>)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new ObservableCollection<Behavior>();
                behaviors.CollectionChanged += (s, e) => Sync(obj, e, b => ((Behavior)b).Attach(obj), b => ((Behavior)b).Detach());
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }

        public static ObservableCollection<TriggerBase> GetTriggers(DependencyObject obj)
        {
            var triggers = (ObservableCollection<TriggerBase>)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new ObservableCollection<TriggerBase>();
                triggers.CollectionChanged += (s, e) => Sync(obj, e, t => ((TriggerBase)t).Attach(obj), t => ((TriggerBase)t).Detach());
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }

        /// <summary>
        /// Clearing a list raises Reset with no OldItems, so in this stub the cleared behaviours
        /// and triggers stay attached, while System.Windows.Interactivity detaches them; its lists
        /// are BehaviorCollection and TriggerCollection rather than plain ObservableCollection.
        /// </summary>
        private static void Sync(DependencyObject obj, NotifyCollectionChangedEventArgs e, Action<object> attach, Action<object> detach)
        {
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    detach(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    attach(item);
                }
            }
        }
    }
}
