/*
 * A dialog button bar that keeps its buttons as a ButtonModel array in the nested controller, so
 * each rebuild replaces the whole array and raises one Buttons change. The buttons come from the
 * CommonButtons flags, from a semicolon-separated CustomButtons string, or from IBarButtonModel
 * arrays passed in code, and the last source applied wins. A click is traced back through the
 * sender's DataContext to its ButtonModel and raised as ButtonClicked with the type, the index and
 * any wrapped model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Controls.Basic
{
  public partial class BottomButtonBar : UserControl
  {
	public ControllerImpl Controller { get; } = new ControllerImpl();
	public event EventHandler<ButtonClickedEventArgs> ButtonClicked;


	public BottomButtonBar()
	{
	  InitializeComponent();
	  // Seeds Buttons from the current CommonButtons value (OKCancel unless it is set), because
	  // OnPropertyChanged reacts only to later changes.
	  Controller.CreateCommonButtons(CommonButtons);
	}
	void Button_Click(object sender, RoutedEventArgs e)
	{
	  // Senders whose DataContext is not a ButtonModel are ignored. Common buttons pass a null
	  // InnerModel, and string-built buttons leave Type at its default.
	  if ((sender as FrameworkElement)?.DataContext is ControllerImpl.ButtonModel model)
		ButtonClicked?.Invoke(this, new ButtonClickedEventArgs(model.Type, model.ButtonIndex, model.InnerModel));
	}

	public void CreateCustomButtons(IBarButtonModel[] models)
	{
	  Controller.CreateCustomButtons(models.ToArray());
	}

	public void CreateOKCancelButtons(IBarButtonModel okModel)
	{
	  // The caller's model gets index 0 and the built-in Cancel gets index 1. Cancel stays enabled
	  // because it is not an IEnabledButtonModel.
	  Controller.CreateCustomButtons(new IBarButtonModel[] { okModel, new CancelButton() });
	}

	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
	{
	  base.OnPropertyChanged(e);
	  if (CommonButtonsProperty.IsProperty(e.Property))
		Controller.CreateCommonButtons((CommonBarButton)e.NewValue);
	  else if (CustomButtonsProperty.IsProperty(e.Property))
		Controller.CreateCustomButtons((string)e.NewValue);
	}

	public CommonBarButton CommonButtons { get => CommonButtonsProperty.GetValue(this); set => CommonButtonsProperty.SetValue(this, value); }
	public string CustomButtons { get => CustomButtonsProperty.GetValue(this); set => CustomButtonsProperty.SetValue(this, value); }

	public static readonly TypedProperty<CommonBarButton> CommonButtonsProperty = DependencyPropertyFactory<CommonBarButton>.RegisterFrameworkProperty<BottomButtonBar>(nameof(CommonButtons), CommonBarButton.OKCancel, PropertyOptions.None);
	public static readonly TypedProperty<string> CustomButtonsProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<BottomButtonBar>(nameof(CustomButtons), null, PropertyOptions.None);

	class CancelButton : IBarButtonModel
	{
	  public string Text => "Cancel";
	  public bool IsDefault => false;
	  public bool IsCancel => true;
	}

	public class ControllerImpl : NotifyPropertyChangedImpl
	{
	  public class ButtonModel : NotifyPropertyChangedImpl
	  {
		public bool IsEnabled { get; set; } = true;
		public CommonBarButton Type { get; }


		/// <summary>
		/// Accepts exactly OK, Cancel or Apply; a combined flag value or any other value throws
		/// ArgumentException. The underscore marks the access key, and AutomationID strips it.
		/// </summary>
		public ButtonModel(CommonBarButton type, int index)
		{
		  switch (type)
		  {
			case CommonBarButton.OK:
			  Text = "_OK";
			  IsDefault = true;
			  break;
			case CommonBarButton.Cancel:
			  Text = "_Cancel";
			  IsCancel = true;
			  break;
			case CommonBarButton.Apply:
			  Text = "_Apply";
			  break;
			default:
			  throw new System.ArgumentException("Invalid button type: " + type);
		  }
		  Type = type;
		  ButtonIndex = index;
		}

		public ButtonModel(string name, int index, bool enabled = true, bool isDefault = false, bool isCancel = false)
		{
		  Text = name;
		  IsEnabled = enabled;
		  IsDefault = isDefault;
		  IsCancel = isCancel;
		  ButtonIndex = index;
		}

		/// <summary>
		/// For an IEnabledButtonModel, IsEnabled is copied now and again on every change the inner
		/// model reports. The name of that change is then raised again on this model so that
		/// bindings refresh.
		/// </summary>
		public ButtonModel(IBarButtonModel model, int index) : this(model.Text, index, true, model.IsDefault, model.IsCancel)
		{
		  InnerModel = model;
		  if (model is IEnabledButtonModel ex)
		  {
			IsEnabled = ex.IsEnabled;
			ex.PropertyChanged += (d, x) =>
			  {
				IsEnabled = ex.IsEnabled;
				OnPropertyChanged(x.PropertyName);
			  };
		  }
		}

		public string Text { get => _Text; set { _Text = value; OnPropertyChanged(); OnPropertyChanged("AutomationID"); } }
		public string AutomationID { get => Text?.Replace("_", ""); }

		public bool IsDefault { get; set; }
		public bool IsCancel { get; set; }
		public int ButtonIndex;
		public IBarButtonModel InnerModel;
		string _Text;
	  }

	  public ButtonModel[] Buttons { get => _Buttons; set { _Buttons = value; OnPropertyChanged(); } }


	  public void CreateCommonButtons(CommonBarButton cb)
	  {
		var list = new List<ButtonModel>();
		// The order is fixed as OK, Cancel, Apply, and indices count only the selected buttons, so
		// OK | Apply puts OK at 0 and Apply at 1.
		foreach (var x in new[] { CommonBarButton.OK, CommonBarButton.Cancel, CommonBarButton.Apply })
		  if ((cb & x) != 0)
			list.Add(new ButtonModel(x, list.Count));
		Buttons = list.ToArray();
	  }

	  public void CreateCustomButtons(string buttons)
	  {
		// A null string gives an empty button array.
		if (buttons == null)
		  buttons = "";
		var list = new List<ButtonModel>();
		// Example: "+Save;-Close;Help" gives Save (default, 0), Close (cancel, 1) and Help (2).
		// TrimStart drops every leading sign, but the flags test only the first character, so
		// "+-X" becomes a default button named X.
		foreach (var txt in buttons.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
		  list.Add(new ButtonModel(txt.TrimStart('+', '-'), list.Count, true, txt.StartsWith("+"), txt.StartsWith("-")));
		Buttons = list.ToArray();
	  }

	  public void CreateCustomButtons(IBarButtonModel[] models)
	  {
		Buttons = Enumerable.Range(0, models.Length).ArraySelect(x => new ButtonModel(models[x], x));
	  }

	  /// <summary>
	  /// Changes only the first button whose Type is OK, in place; the Text setter raises the Text
	  /// and AutomationID changes, and the array itself is not replaced.
	  /// </summary>
	  public void ReplaceOKButtonText(string text)
	  {
		if (Buttons == null)
		  return;
		for (int i = 0; i < Buttons.Length; i++)
		  if (Buttons[i].Type == CommonBarButton.OK)
		  {
			Buttons[i].Text = text;
			break;
		  }
	  }

	  ButtonModel[] _Buttons;
	}
  }
}

public class ButtonClickedEventArgs : System.EventArgs
{
  public readonly Dravidor.GUI.Portable.Controls.Basic.CommonBarButton ButtonType;
  public readonly int ButtonIndex;
  public readonly IBarButtonModel InnerModel;

  public ButtonClickedEventArgs(Dravidor.GUI.Portable.Controls.Basic.CommonBarButton type, int index, IBarButtonModel model)
  {
	ButtonType = type;
	ButtonIndex = index;
	InnerModel = model;
  }
}
