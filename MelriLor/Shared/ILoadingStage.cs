/*
 * Declares a stage that reports whether it is loaded and raises property-change notifications.
 */
using System.ComponentModel;
using System.Windows;

namespace MelriLor.Shared
{
	public interface ILoadingStage : INotifyPropertyChanged
	{
		bool IsLoaded { get; }
	}
} 
