/*
 * Static GUI helpers: walking the visual and logical trees, converting colours and building
 * brushes, saving a command line to a script file, and small focus and debugger helpers. The
 * helpers are independent of each other; SquaredDistance also serves DragStarter's threshold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using ZalmeZa.Commands;

using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;

using MeldeTia.Tools;

/// <summary>
/// GUI utlities
/// </summary>
public static class WpfTreeHelper
{
	/// <summary>
	/// Width of the vertical scroll bar.
	/// </summary>
	public static double ScrollBarWidth { get { return SystemParameters.VerticalScrollBarWidth; } }
	/// <summary>
	/// Height of the horizontal scroll bar
	/// </summary>
	public static double ScrollBarHeight { get { return SystemParameters.HorizontalScrollBarHeight; } }

	/// <summary>
	/// Calculates squared distance between two points.
	/// </summary>
	public static double SquaredDistance(Point p1, Point p2)
	{
		// No square root is taken; callers compare against a squared threshold.
		return (p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y);
	}

	/// <summary>
	/// Tests the element itself first and then its logical parents, returning null when none
	/// matches. An element whose logical parent is null (for example inside a template) ends the
	/// search.
	/// </summary>
	public static T FindAncestor<T>(DependencyObject element) where T : class
	{
		while (element != null)
		{
			if (element is T)
				return element as T;
			element = LogicalTreeHelper.GetParent(element);
		}
		return null;
	}

	/// <summary>
	/// Yields lazily, starting with obj itself, until VisualTreeHelper reports no parent.
	/// </summary>
	public static IEnumerable<DependencyObject> GetVisualAncestors(DependencyObject obj)
	{
		while (obj != null)
		{
			yield return obj;
			obj = VisualTreeHelper.GetParent(obj);
		}
	}
	public static IEnumerable<DependencyObject> GetLogicalAncestors(DependencyObject obj)
	{
		while (obj != null)
		{
			yield return obj;
			obj = LogicalTreeHelper.GetParent(obj);
		}
	}
	/// <summary>
	/// Depth-first search in which each child is tested before its own subtree and then its next
	/// sibling. The root itself is never tested.
	/// </summary>
	public static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
	{
		if (root == null)
			return null;
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			T typed = child as T ?? FindDescendant<T>(child);
			if (typed != null)
				return typed;
		}
		return null;
	}
	public static T FirstOfType<T>(DependencyObject element) where T : class
	{
		// Includes the element itself and follows visual parents.
		return GetVisualAncestors(element).OfType<T>().FirstOrDefault();
	}

	/// <summary>
	/// Performs conversion.
	/// </summary>
	public static Color ColorFromRgb(int color)
	{
		// 0x336699 gives R 0x33, G 0x66 and B 0x99 with full alpha; bits above the low 24 are
		// ignored.
		return Color.FromArgb(255, (byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color >> 0) & 0xFF));
	}
	public static SolidColorBrush ToBrush(this Color color)
	{
		return new SolidColorBrush(color);
	}
	public static SolidColorBrush ToBrush(this Color color, byte alphaChannel)
	{
		return new SolidColorBrush(Color.FromArgb(alphaChannel, color.R, color.G, color.B));
	}
	public static SolidColorBrush ToBrush(this Color color, Color userColor)
	{
		// An all-zero default Color counts as "not set", so the user colour is used instead.
		if (color == default(Color))
			return userColor.ToBrush();
		return ToBrush(color);
	}
	public static Brush ToBrush(this Color color, Brush userBrush)
	{
		if (color == default(Color))
			return userBrush;
		return ToBrush(color);
	}
	/// <summary>
	/// Computes HSL lightness in the range 0–1: pure red (255, 0, 0) gives (1 + 0) / 2 = 0.5.
	/// </summary>
	public static float GetLightness(this Color rgbColor)
	{
		float R = rgbColor.R / 255.0f, G = rgbColor.G / 255.0f, B = rgbColor.B / 255.0f;

		float max = Math.Max(R, Math.Max(G, B));
		float min = Math.Min(R, Math.Min(G, B));

		return (max + min) / 2;
	}

	/// <summary>
	/// All inputs are fractions from 0 to 1, with hue as a fraction of the full circle. For (0, 1,
	/// 0.5): temp2 = 1 and temp1 = 0; red uses hue 1/3 and gets 1, green uses 0 and gets 0, blue
	/// uses 2/3 and gets 0, which gives pure red.
	/// </summary>
	public static Color ColorFromHsl(double hue, double saturation, double lightness)
	{
		double r, g, b;
		if (lightness == 0)
			r = g = b = 0;
		else
		{
			if (saturation == 0)
				r = g = b = lightness;
			else
			{
				double temp2;

				if (lightness < 0.5)
					temp2 = lightness * (1 + saturation);
				else
					temp2 = lightness + saturation - (lightness * saturation);

				double temp1 = 2 * lightness - temp2;

				r = convert_hue_to_rgb(temp1, temp2, hue + 1.0 / 3);
				g = convert_hue_to_rgb(temp1, temp2, hue);
				b = convert_hue_to_rgb(temp1, temp2, hue - 1.0 / 3);
			}
		}
		// The byte cast truncates, so 0.5 becomes 127.
		return Color.FromArgb(0xFF, (byte)(255 * r), (byte)(255 * g), (byte)(255 * b));
	}
	static double convert_hue_to_rgb(double temp1, double temp2, double hue)
	{
		// Wraps only by one unit, which covers the ±1/3 shifts applied to hues between 0 and 1.
		if (hue < 0)
			hue = hue + 1;
		else if (hue > 1)
			hue = hue - 1;
		if (hue < 1.0 / 6)
			return (temp1 + (temp2 - temp1) * 6 * hue);
		if ((hue * 2) < 1)
			return temp2;
		if (hue < 2.0 / 3)
			return (temp1 + (temp2 - temp1) * ((2.0 / 3) - hue) * 6);
		return temp1;
	}
	public static string SaveCommandLine(CommandLineAction action, RemoteHostSettings remoteHostSettings, AppHost host)
	{
		// A remote host or a host other than Windows produces a shell script; otherwise a batch
		// file.
		bool isShellScript = RemoteHostSettings.IsValid(remoteHostSettings) || PlatformInfo.CurrentPlatform != ReviewStage.WindowsStyle;
		var dialog = isShellScript
			? new FileDialogOptions(FileDialogType.Save, "Save Command Line to Script File", "Script files|*.sh")
			: new FileDialogOptions(FileDialogType.Save, "Save Command Line to Batch File", "Batch files|*.bat");
		// If the dialog returns no file name, nothing is written and the result is null.
		string file = host.Resources.PickFile(dialog);
		if (string.IsNullOrEmpty(file))
			return null;

		// The same isShellScript choice that picked the dialog decides the format written to the
		// file.
		ZalmeZa.Building.AdvancedBuildLog.DumpCommandLineToBatchFile(action, isShellScript, file);
		return file;
	}

	public static bool IsTextBoxFocused(DependencyObject element)
	{
		// True when the element holding keyboard focus is a WPF TextBox or a subclass of it.
		return (Keyboard.FocusedElement is System.Windows.Controls.TextBox);
	}

	public static void DebugAssert(bool condition)
	{
		// Breaks into the debugger only when the condition is false and a debugger is attached;
		// otherwise it does nothing, in every build configuration.
		if (!condition && System.Diagnostics.Debugger.IsAttached)
			System.Diagnostics.Debugger.Break();
	}
}
