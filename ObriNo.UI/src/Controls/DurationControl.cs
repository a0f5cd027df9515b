/*
 * A WPF templated control for editing a SessionDuration through the TextBox named PART_Input in
 * its template. When the box loses focus or Return is released, the text is parsed with
 * SessionDuration.FromText and stored in SelectedDuration. The property-changed callback then
 * writes the duration back into the box and raises the bubbling SelectedDurationChanged routed
 * event. The box is only looked up in OnApplyTemplate, so text updates before that are skipped,
 * and the template then fills the box from the current value.
 */
using ObriNo.Core.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObriNo.UI.Controls
{
	[TemplatePart(Name = "PART_Input", Type = typeof(TextBox))]
	public class DurationControl : System.Windows.Controls.Control
	{
		public static readonly DependencyProperty SelectedDurationProperty;
		public static readonly RoutedEvent SelectedDurationChangedEvent;

		/// <summary>
		/// Null until OnApplyTemplate finds PART_Input; SetControlValues checks it, so value
		/// changes before the template is applied do not touch the UI.
		/// </summary>
		private TextBox _textDuration;

		static DurationControl()
		{
			// The default value is one shared blank Time duration of zero; the constructor assigns
			// each instance its own.
			SelectedDurationProperty = DependencyProperty.Register("SelectedDuration", typeof(SessionDuration), typeof(DurationControl), new UIPropertyMetadata(new SessionDuration(SessionDuration.Unit.Time, TimeSpan.Zero, 0), SelectedDurationPropertyChanged));

			SelectedDurationChangedEvent = EventManager.RegisterRoutedEvent("SelectedDurationChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<SessionDuration>), typeof(DurationControl));

			DefaultStyleKeyProperty.OverrideMetadata(typeof(DurationControl), new FrameworkPropertyMetadata(typeof(DurationControl)));
		}

		public DurationControl()
		{
			SelectedDuration = new SessionDuration(SessionDuration.Unit.Time, TimeSpan.Zero, 0);
		}

		public SessionDuration SelectedDuration
		{
			get => (SessionDuration)GetValue(SelectedDurationProperty);
			set => SetValue(SelectedDurationProperty, value);
		}

		private static void SelectedDurationPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var durationControl = (DurationControl)sender;
			var newDuration = (SessionDuration)e.NewValue;

			// A null value skips the text update, but the event below still fires with null as the
			// new value.
			if (newDuration != null)
			{
				durationControl.SetControlValues(newDuration);
			}

			durationControl.OnSelectedDurationChanged(e.OldValue as SessionDuration, e.NewValue as SessionDuration);
		}

		private void SetControlValues(SessionDuration newDuration)
		{
			if (_textDuration == null)
				return;

			// An invalid duration shows RawValue instead of EditValue.
			_textDuration.Text = newDuration == null ? "" : 
									newDuration.IsValid ? newDuration.EditValue : newDuration.RawValue;
		}

		public override void OnApplyTemplate()
		{
			_textDuration = GetTemplateChild("PART_Input") as TextBox;

			// Text is committed only on losing focus or on Return, not on every keystroke.
			_textDuration.LostFocus += (sender, args) =>
			{
				SetDuration(this);
			};

			_textDuration.KeyUp += (sender, args) =>
			{
				if (args.Key == Key.Return)
				{
					SetDuration(this);
				}
			};

			// Fills the newly found box with any value set before the template existed.
			SetControlValues(SelectedDuration);
		}

		private static void SetDuration(DurationControl self)
		{
			// A null Text is parsed as empty, and whatever FromText returns replaces
			// SelectedDuration.
			self.SelectedDuration = SessionDuration.FromText(self._textDuration.Text ?? "");
		}

		/// <summary>
		/// Derived classes can override this hook; the base version raises
		/// SelectedDurationChangedEvent from this control, and it bubbles up to ancestor elements.
		/// </summary>
		protected virtual void OnSelectedDurationChanged(SessionDuration oldValue, SessionDuration newValue)
		{
			var args = new RoutedPropertyChangedEventArgs<SessionDuration>(oldValue, newValue)
			{
				RoutedEvent = SelectedDurationChangedEvent
			};

			RaiseEvent(args);
		}

		public event RoutedPropertyChangedEventHandler<SessionDuration> SelectedDurationChanged
		{
			add => AddHandler(SelectedDurationChangedEvent, value);
			remove => RemoveHandler(SelectedDurationChangedEvent, value);
		}
	}
}
