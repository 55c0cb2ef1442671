/*
 * Button contracts read by BottomButtonBar; the enabled variant also raises change notifications
 * for IsEnabled.
 */
using System.ComponentModel;

public interface IBarButtonModel
{
  string Text { get; }
  bool IsDefault { get; }
  bool IsCancel { get; }
}

public interface IEnabledButtonModel : IBarButtonModel, INotifyPropertyChanged
{
  bool IsEnabled { get; }
}
