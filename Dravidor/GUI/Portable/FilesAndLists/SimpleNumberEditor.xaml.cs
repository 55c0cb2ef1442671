/*
 * Text editor for an integer held in a NumberWrapper, which stores a boxed int, uint or ulong
 * together with which of the three it is. When Value, NumberFormat or MinHexCharacters changes,
 * the controller renders the value as decimal, hex with a prefix, or a K/M suffix. Text the user
 * types is parsed back with the type of the last rendered value, and each successful parse raises
 * ValueChanged, which the control writes to Value. An _Updating counter keeps the controller's own
 * text writes from being parsed again and keeps a value it just raised from being rendered back
 * over the text being typed. The up and down buttons add ClickDelta, clamp the result to MinValue
 * and MaxValue, and push it both ways. NumberWrapperConverter converts between wrappers and the
 * three supported integer types.
 */
using MeldeTia.Tools;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// Interaction logic for SimpleNumberEditor.xaml
	/// </summary>
	public partial class SimpleNumberEditor : UserControl
	{
		public SimpleNumberEditor()
		{
			// OnPropertyChanged dereferences Controller, so the controller is created and
			// subscribed before InitializeComponent applies any properties.
			Controller = new ControllerImpl();
			Controller.ValueChanged += Controller_ValueChanged;
			InitializeComponent();
		}

		private void Controller_ValueChanged(object sender, ControllerImpl.ValueChangedEventArgs e)
		{
			// Parsed or stepped values from the controller become the control's Value, which in
			// turn triggers OnPropertyChanged.
			ValueProperty.SetValueWhenLoaded(this, e.NewValue);
		}

		public ControllerImpl Controller { get; }

		public static readonly TypedProperty<bool> ShowUpDownButtonsProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<SimpleNumberEditor>("ShowUpDownButtons", false, PropertyOptions.Persistent);
		public bool ShowUpDownButtons
		{
			get { return ShowUpDownButtonsProperty.GetValue(this); }
			set { ShowUpDownButtonsProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<NumberWrapper> ValueProperty = DependencyPropertyFactory<NumberWrapper>.RegisterFrameworkProperty<SimpleNumberEditor>("Value", null, PropertyOptions.Required);
		public NumberWrapper Value
		{
			get { return ValueProperty.GetValue(this); }
			set { ValueProperty.SetValue(this, value); }
		}

		/// <summary>
		/// Kept as a plain field in the controller rather than a dependency property.
		/// </summary>
		public int ClickDelta
		{
			get { return Controller.ClickDelta; }
			set { Controller.ClickDelta = value; }
		}

		public static readonly TypedProperty<NumberWrapper> MaxValueProperty = DependencyPropertyFactory<NumberWrapper>.RegisterFrameworkProperty<SimpleNumberEditor>("MaxValue", null, PropertyOptions.None);
		public NumberWrapper MaxValue
		{
			get { return MaxValueProperty.GetValue(this); }
			set { MaxValueProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<NumberWrapper> MinValueProperty = DependencyPropertyFactory<NumberWrapper>.RegisterFrameworkProperty<SimpleNumberEditor>("MinValue", null, PropertyOptions.None);
		public NumberWrapper MinValue
		{
			get { return MinValueProperty.GetValue(this); }
			set { MinValueProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<SimpleNumberEditorFormat> NumberFormatProperty = DependencyPropertyFactory<SimpleNumberEditorFormat>.RegisterFrameworkProperty<SimpleNumberEditor>("NumberFormat", SimpleNumberEditorFormat.Decimal, PropertyOptions.None);
		public SimpleNumberEditorFormat NumberFormat
		{
			get { return NumberFormatProperty.GetValue(this); }
			set { NumberFormatProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<int> MinHexCharactersProperty = DependencyPropertyFactory<int>.RegisterFrameworkProperty<SimpleNumberEditor>("MinHexCharacters", 0, PropertyOptions.None);
		public int MinHexCharacters
		{
			get { return MinHexCharactersProperty.GetValue(this); }
			set { MinHexCharactersProperty.SetValue(this, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (NumberFormatProperty.IsProperty(e.Property) || ValueProperty.IsProperty(e.Property) || MinHexCharactersProperty.IsProperty(e.Property))
			{
				// UpdateText throws on null, so a null Value leaves the current text as it is.
				if (Value != null)
					Controller.UpdateText(Value, MinHexCharacters, NumberFormat);
			}
			if (MaxValueProperty.IsProperty(e.Property) || MinValueProperty.IsProperty(e.Property))
				Controller.SetRange(MinValue, MaxValue);
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			Controller.ApplyDelta(ClickDelta, MinHexCharacters, NumberFormat);
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			Controller.ApplyDelta(-ClickDelta, MinHexCharacters, NumberFormat);
		}

		[System.ComponentModel.TypeConverter(typeof(NumberWrapperConverter))]
		public class NumberWrapper
		{
			public NumberWrapper(object value)
			{
				// Strings that parse as int become int; anything else stays as given and
				// classifies as Unknown. Example: "42" gives Int 42, while "0x10" or "4000000000"
				// remain strings of Unknown type.
				if(value is string s)
				{
					if(int.TryParse(s, out var i))
						value = i;
				}

				RawValue = value;
				Type = ClassifyType(value?.GetType());
			}
			public NumberWrapper(string value, bool isHex, TargetType targetType)
			{
				var ns = isHex ? NumberStyles.HexNumber : NumberStyles.Integer;
				Type = targetType;

				var multiplier = 1;
				// The suffix is case-insensitive and multiplies by powers of 1024. Example: "4k"
				// as Int gives 4096; hex "10K" gives 16 × 1024 = 16384.
				if(value.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
				{
					value = value.Substring(0, value.Length - 1);
					multiplier = 1024;
				}
				else if(value.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
				{
					value = value.Substring(0, value.Length - 1);
					multiplier = 1024*1024;
				}
				else if(value.EndsWith("G", StringComparison.InvariantCultureIgnoreCase))
				{
					value = value.Substring(0, value.Length - 1);
					multiplier = 1024*1024*1024;
				}

				switch (targetType)
				{
					case TargetType.UInt:
						RawValue = uint.Parse(value, ns) * (uint)multiplier; break;
					case TargetType.Ulong:
						RawValue = ulong.Parse(value, ns) * (uint)multiplier; break;
					case TargetType.Int:
					default:
						// The checked product rejects values above int.MaxValue, so int targets
						// reject "2G"; the exceptions are shown as ErrorText by the controller.
						RawValue = checked(int.Parse(value, ns) * multiplier); break;
				}
			}

			public NumberWrapper(long value, TargetType targetType)
			{
				// Turns a long back into the stored type, so a value changed with the step buttons
				// keeps its original type.
				Type = targetType;
				switch (targetType)
				{
					case TargetType.UInt:
						RawValue = (uint)value; break;
					case TargetType.Ulong:
						RawValue = (ulong)value; break;
					case TargetType.Int:
					default:
						RawValue = (int)value; break;
				}

			}
			public enum TargetType
			{
				Unknown,
				Int,
				UInt,
				Ulong
			}
			public readonly object RawValue;
			public readonly TargetType Type;
			public override string ToString()
			{
				return RawValue?.ToString();
			}
			public long ToLong()
			{
				// Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue.
				return Convert.ToInt64(RawValue);
			}
			public string ToSuffixedString()
			{
				// M is tested before K, so 1048576 gives "1M" rather than "1024K". 3072 gives
				// "3K", 1500 and 0 stay plain, and since no G is produced, 1G renders as "1024M".
				long val = ToLong();
				if (val != 0)
				{
					if (val % (1024 * 1024) == 0)
						return (val / (1024 * 1024)).ToString() + "M";
					if (val % 1024 == 0)
						return (val / 1024).ToString() + "K";
				}
				return val.ToString();
			}

			public static TargetType ClassifyType(Type t)
			{
				if (t == typeof(int)) return TargetType.Int;
				if (t == typeof(uint)) return TargetType.UInt;
				if (t == typeof(ulong)) return TargetType.Ulong;
				return TargetType.Unknown;
			}

		}
		public class NumberWrapperConverter : System.ComponentModel.TypeConverter
		{
			/// <summary>
			/// Only int, uint and ulong count as supported.
			/// </summary>
			private static bool IsSupportedIntType(Type t) => NumberWrapper.ClassifyType(t) != NumberWrapper.TargetType.Unknown;

			public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
				=> IsSupportedIntType(sourceType);

			public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
				=> IsSupportedIntType(sourceType);

			public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				var nw = new NumberWrapper(value);
				// Sources that are not one of the supported integer types, such as an unparsable
				// string, convert to null.
				if (nw.Type == NumberWrapper.TargetType.Unknown)
					return null;
				return nw;
			}

			public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				var item = value as NumberWrapper;
				if (item == null)
					return null;

				// The stored value is returned as it is when its type already matches; otherwise
				// Convert.ChangeType converts it and may throw on overflow.
				if (item.RawValue?.GetType() == destinationType)
					return item.RawValue;
				else
					return Convert.ChangeType(item.RawValue, destinationType);
			}
		}

		public class ControllerImpl : System.ComponentModel.INotifyPropertyChanged
		{
			public class ValueChangedEventArgs : EventArgs
			{
				public NumberWrapper NewValue;
			}

			/// <summary>
			/// Above zero while the controller is writing Text or raising ValueChanged, so the
			/// other direction is skipped.
			/// </summary>
			private int _Updating;
			private string _Text;
			private string _ErrorText;
			private NumberWrapper _LastKnownValue;
			private SimpleNumberEditorFormat _Format;
			private NumberWrapper _MinValue, _MaxValue;
			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
			private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

			public string Text
			{
				get { return _Text; }
				set
				{
					_Text = value;
					OnPropertyChanged(nameof(Text));
					// Every assignment, including the user's edits, attempts a parse unless
					// _Updating is set.
					PropagateValue();
				}
			}

			public event EventHandler<ValueChangedEventArgs> ValueChanged;

			private void PropagateValue()
			{
				if (_Updating > 0)
					return;

				try
				{
					_Updating++;

					string errorText;
					NumberWrapper nv;
					try
					{
						nv = ParseValue();
						errorText = null;
					}
					catch (Exception ex)
					{
						errorText = ex.Message;
						nv = null;
					}
					// A successful parse clears any earlier error text.
					ErrorText = errorText;

					if (nv != null)
						ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = nv });
				}
				finally
				{
					_Updating--;
				}
			}

			private NumberWrapper ParseValue()
			{
				string nvText;
				bool isHex = false;
				// Only a lowercase "0x" prefix switches to hex parsing.
				if (Text?.StartsWith("0x") == true)
				{
					nvText = Text.Substring("0x".Length);
					isHex = true;
				}
				else
					nvText = Text;

				// Before the first UpdateText there is no known type, so parsing fails and the
				// message becomes ErrorText.
				var targetType = _LastKnownValue?.Type ?? throw new Exception("Unknown target type");
				return new NumberWrapper(nvText, isHex, targetType);
			}

			public string ErrorText
			{
				get { return _ErrorText; }
				private set
				{
					_ErrorText = value;
					OnPropertyChanged(nameof(ErrorText));
				}
			}

			public void UpdateText(NumberWrapper value, int hexLen, SimpleNumberEditorFormat format)
			{
				// Stored before the _Updating guard, so the target type tracks the latest value
				// even while a parse is being propagated.
				_LastKnownValue = value ?? throw new ArgumentNullException(nameof(value));
				_Format = format;
				if (_Updating > 0)
					return;

				try
				{
					_Updating++;

					switch (format)
					{
						case SimpleNumberEditorFormat.HexWithPrefix:
							// Example: width 4 and value 255 give "0x00ff"; width 0 gives "0xff".
							Text = string.Format("0x{0:x" + hexLen + "}", value.RawValue);
							break;
						case SimpleNumberEditorFormat.Suffixed:
							Text = value.ToSuffixedString();
							break;
						default:
							Text = string.Format("{0}", value);
							break;
					}
				}
				finally
				{
					_Updating--;
				}
			}

			internal int ClickDelta = 1;

			/// <summary>
			/// The step is applied to the parsed text rather than to the last Value, so unsaved
			/// valid edits are kept.
			/// </summary>
			public void ApplyDelta(int delta, int hexLen, SimpleNumberEditorFormat format)
			{
				// While the current text does not parse, the step buttons change nothing and the
				// parse failure is shown as the error text.
				long value;
				try
				{
					value = ParseValue().ToLong();
				}
				catch (Exception ex)
				{
					ErrorText = ex.Message;
					return;
				}
				// Example: text 98, delta 5 and MaxValue 100 give 100.
				value += delta;
				if (_MinValue != null)
				{
					try
					{
						// A bound that cannot be converted to long is ignored.
						var mv = Convert.ToInt64(_MinValue.RawValue);
						if (value < mv)
							value = mv;
					}
					catch
					{
					}
				}
				if (_MaxValue != null)
				{
					try
					{
						var mv = Convert.ToInt64(_MaxValue.RawValue);
						if (value > mv)
							value = mv;
					}
					catch
					{
					}
				}

				// The text is rewritten without being parsed back, then ValueChanged passes the
				// new value to the control.
				UpdateText(_LastKnownValue = new NumberWrapper(value, _LastKnownValue.Type), hexLen, format);
				ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = _LastKnownValue });
			}

			public void SetRange(NumberWrapper min, NumberWrapper max)
			{
				_MinValue = min;
				_MaxValue = max;
			}
		}
	}
}
