using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// The base of the portable controls: it turns WPF property, keyboard, focus and mouse-wheel
	/// events into their portable forms, and holds the helpers that watch visibility and focus.
	/// </summary>
	public class PortableSimpleControl : Control
	{
		PortableKeyModifiers _LastKnownKeyModifiers;

		public PortableSimpleControl()
		{
			base.PreviewMouseWheel += (s, e) =>
			{
				_LastKnownKeyModifiers = KeyboardInputMapper.GetCurrentModifiers();
				var args = new PortableMouseWheelEventArgs(e);
				PreviewMouseWheel?.Invoke(this, args);
				e.Handled |= args.Handled;
			};
		}

		/// <summary>
		/// The modifiers read at the last keyboard or mouse event that this control received.
		/// </summary>
		protected PortableKeyModifiers LastKnownKeyModifiers => _LastKnownKeyModifiers;

		/// <summary>
		/// The control's own area: its render size at the origin.
		/// </summary>
		public Rect Bounds => new Rect(RenderSize);

		public T GetValue<T>(TypedProperty<T> property) => property.GetValue(this);

		public void SetValue<T>(TypedProperty<T> property, T value) => property.SetValue(this, value);

		public new event EventHandler<PortableMouseWheelEventArgs> PreviewMouseWheel;

		protected sealed override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			OnPropertyChanged(new PortablePropertyChangedEventArgs(e));
		}

		protected virtual void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
		}

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			_LastKnownKeyModifiers = KeyboardInputMapper.GetCurrentModifiers();
			base.OnPreviewMouseDown(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			_LastKnownKeyModifiers = KeyboardInputMapper.GetModifiers(e);
			base.OnKeyDown(e);
			if (e.Handled)
				return;
			var chord = KeyboardInputMapper.ToPortableKeyChord(e);
			OnPortableKeyboardEvent(chord);
			e.Handled = chord.IsHandled();
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			_LastKnownKeyModifiers = KeyboardInputMapper.GetModifiers(e);
			base.OnKeyUp(e);
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			if (e.Handled || string.IsNullOrEmpty(e.Text))
				return;
			var input = new KeyboardEventArgs.TextInputEvent(e.Text);
			OnPortableKeyboardEvent(input);
			e.Handled = input.IsHandled();
		}

		protected virtual void OnPortableKeyboardEvent(KeyboardEventArgs e)
		{
		}

		protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnIsKeyboardFocusedChanged(e);
			OnIsKeyboardFocusedChanged(EventArgs.Empty);
		}

		protected virtual void OnIsKeyboardFocusedChanged(EventArgs e)
		{
		}

		/// <summary>
		/// A timer on this thread's dispatcher that the caller enables when it is needed.
		/// </summary>
		protected DispatcherTimer CreateDisabledTimer(double intervalMs, EventHandler handler)
		{
			return new DispatcherTimerAdapter(intervalMs, handler, false, null, Dispatcher);
		}

		/// <summary>
		/// Calls the handler with the new value each time the element is shown or hidden, until the
		/// result is disposed.
		/// </summary>
		public static IDisposable MonitorVisibility(FrameworkElement element, Action<bool> handler)
		{
			DependencyPropertyChangedEventHandler h = (s, e) => handler((bool)e.NewValue);
			element.IsVisibleChanged += h;
			return new DisposeHelper(() => element.IsVisibleChanged -= h);
		}

		/// <summary>
		/// Calls the handler when the element itself gains or loses keyboard focus.
		/// </summary>
		public static IDisposable MonitorDirectFocus(FrameworkElement element, Action<bool> handler)
		{
			DependencyPropertyChangedEventHandler h = (s, e) => handler((bool)e.NewValue);
			element.IsKeyboardFocusedChanged += h;
			return new DisposeHelper(() => element.IsKeyboardFocusedChanged -= h);
		}

		/// <summary>
		/// The element (when includeSelf is set) and its visual, else logical, parents up to the root.
		/// </summary>
		public static IEnumerable<DependencyObject> WalkParentChain(FrameworkElement element, bool includeSelf)
		{
			DependencyObject obj = element;
			if (obj != null && !includeSelf)
				obj = GetParent(obj);
			for (; obj != null; obj = GetParent(obj))
				yield return obj;
		}

		static DependencyObject GetParent(DependencyObject obj)
		{
			if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
				return VisualTreeHelper.GetParent(obj) ?? LogicalTreeHelper.GetParent(obj);
			return LogicalTreeHelper.GetParent(obj);
		}
	}

	/// <summary>
	/// A WPF property change, tested by the property it concerns.
	/// </summary>
	public class PortablePropertyChangedEventArgs : EventArgs
	{
		public readonly DependencyProperty Property;
		public readonly object OldValue;
		public readonly object NewValue;

		public PortablePropertyChangedEventArgs(DependencyPropertyChangedEventArgs e)
		{
			Property = e.Property;
			OldValue = e.OldValue;
			NewValue = e.NewValue;
		}

		public bool HasProperty(DependencyPropertyHolder property) => property.IsProperty(Property);

		public bool IsPropertyChanged(DependencyPropertyHolder property) => property.IsProperty(Property);

		public bool IsEventForProperty(DependencyPropertyHolder property) => property.IsProperty(Property);

		public bool IsProperty(DependencyPropertyHolder property) => property.IsProperty(Property);

		public bool DPChanged(DependencyPropertyHolder property) => property.IsProperty(Property);
	}

	/// <summary>
	/// A mouse-wheel event; the delta is a vector so that horizontal wheels fit in X, counted in
	/// wheel steps (WPF gives 120 a step).
	/// </summary>
	public class PortableMouseWheelEventArgs : EventArgs
	{
		readonly MouseWheelEventArgs _Args;
		public bool Handled;

		public PortableMouseWheelEventArgs(MouseWheelEventArgs args)
		{
			_Args = args;
		}

		public Vector Delta => new Vector(0, _Args.Delta / 120d);

		public object OriginalSource => _Args.OriginalSource;

		public Point GetPosition(IInputElement relativeTo) => _Args.GetPosition(relativeTo);
	}
}
