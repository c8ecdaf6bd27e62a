/*
 * A button shows a key cap and a label, with both texts and the tooltip looked up from string
 * resources under keys built from Function. IsLit, KeyText and LabelText are dependency properties
 * so a template can bind to them, while only the class itself sets the two texts. NaturalWidth
 * measures the label at the current DPI and adds the fixed cap and padding sizes around it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrontoPDF;

public sealed class KeyButton : Button
{
	/// <summary>
	/// These sizes, in device-independent units, are summed by NaturalWidth around the measured
	/// label.
	/// </summary>
	public const double CapInset = 12;
	public const double CapSize = 24;
	public const double LabelGap = 11;
	public const double PaddingRight = 14;
	public const double LabelSize = 15;

	public static readonly DependencyProperty IsLitProperty = DependencyProperty.Register(
		nameof(IsLit), typeof(bool), typeof(KeyButton), new PropertyMetadata(false));
	public static readonly DependencyProperty KeyTextProperty = DependencyProperty.Register(
		nameof(KeyText), typeof(string), typeof(KeyButton), new PropertyMetadata(""));
	public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register(
		nameof(LabelText), typeof(string), typeof(KeyButton), new PropertyMetadata(""));

	public bool IsLit
	{
		get => (bool)GetValue(IsLitProperty);
		set => SetValue(IsLitProperty, value);
	}

	public string KeyText
	{
		get => (string)GetValue(KeyTextProperty);
		private set => SetValue(KeyTextProperty, value);
	}

	public string LabelText
	{
		get => (string)GetValue(LabelTextProperty);
		private set => SetValue(LabelTextProperty, value);
	}

	string _function = "";
	public string Function
	{
		get => _function;
		set
		{
			// Setting Function to "open", for example, reads buttons.open.key, buttons.open.label
			// and buttons.open.tooltip.
			_function = value;
			KeyText = Strings.Get($"buttons.{value}.key");
			LabelText = Strings.Get($"buttons.{value}.label");
			ToolTip = Strings.Get($"buttons.{value}.tooltip");
		}
	}

	public bool CanLight { get; set; } = true;

	public double NaturalWidth()
	{
		// The label is measured bold when CanLight is true and normal otherwise.
		var typeface = new Typeface(FontFamily, FontStyles.Normal,
			CanLight ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
		var text = new FormattedText(LabelText, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
			typeface, LabelSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
		// For example, a label measuring 40.3 wide gives 12 + 24 + 11 + 41 + 14 = 102.
		return CapInset + CapSize + LabelGap + Math.Ceiling(text.WidthIncludingTrailingWhitespace) + PaddingRight;
	}
}
