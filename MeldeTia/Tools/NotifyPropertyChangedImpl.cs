/*
 * Base class for objects that report property changes through INotifyPropertyChanged: setters in
 * derived classes call OnPropertyChanged, and the compiler fills in the calling member's name when
 * no name is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeldeTia.Tools
{
	public class NotifyPropertyChangedImpl : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// The delegate is copied to a local before the null check, so a handler that
			// unsubscribes on another thread between the check and the call cannot cause a null
			// invocation.
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
