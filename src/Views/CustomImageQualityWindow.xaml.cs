/*
 * Edits a bitrate in a dialog and keeps a slider and a text box in step. The caller reads the
 * result from Bitrate once OK sets DialogResult. Every write to the controls goes through
 * SetBitrate, which clamps the value and raises _updating so the change events it triggers return
 * early instead of feeding back. A check box switches the slider ceiling between 100 and 2000.
 */
using System;
using System.Globalization;
using System.Windows;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
  public partial class CustomImageQualityWindow : Window
  {
    /// <summary>
    /// Stays false during InitializeComponent, so change events raised while the XAML builds the
    /// controls are ignored.
    /// </summary>
    private bool _controlsReady;
    private bool _updating;

    public CustomImageQualityWindow(int initialBitrate)
    {
      InitializeComponent();
      ClientThemeService.Attach(this);
      _controlsReady = true;

      // Values below 10 become 50, not 10, and anything above 2000 is capped. For example, 5000
      // gives 2000 with the extended range checked.
      if (initialBitrate < 10)
      {
        initialBitrate = 50;
      }

      if (initialBitrate > 2000)
      {
        initialBitrate = 2000;
      }

      _updating = true;
      try
      {
        ExtendedRangeCheckBox.IsChecked = initialBitrate > 100;
        BitrateSlider.Maximum = initialBitrate > 100 ? 2000 : 100;
      }
      finally
      {
        _updating = false;
      }

      SetBitrate(initialBitrate);
      Loaded += (_, __) => { BitrateTextBox.Focus(); BitrateTextBox.SelectAll(); };
    }

    public int Bitrate { get; private set; }

    private void SetBitrate(int value)
    {
      // Clamps to 10..Maximum; for example, 1500 with the normal range (Maximum 100) gives 100.
      value = Math.Max(10, Math.Min((int)BitrateSlider.Maximum, value));
      Bitrate = value;

      _updating = true;
      try
      {
        BitrateSlider.Value = value;
        BitrateTextBox.Text = value.ToString(CultureInfo.InvariantCulture);
      }
      finally
      {
        _updating = false;
      }
    }

    private void BitrateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (_updating || !_controlsReady)
      {
        return;
      }

      SetBitrate((int)Math.Round(e.NewValue));
    }

    private void BitrateTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      if (_updating || !_controlsReady)
      {
        return;
      }

      int value;
      // Text that does not parse or is out of range, such as empty or partial input, is ignored and
      // leaves Bitrate unchanged, so a clamped value is not written back while the user types.
      if (int.TryParse(BitrateTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 10 && value <= BitrateSlider.Maximum)
      {
        SetBitrate(value);
      }
    }

    private void ExtendedRangeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
      if (_updating || !_controlsReady)
      {
        return;
      }

      // Reapplies the current value under the new ceiling, so unchecking the box at 800 drops the
      // value to 100.
      var current = Bitrate;
      BitrateSlider.Maximum = ExtendedRangeCheckBox.IsChecked == true ? 2000 : 100;
      SetBitrate(current);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      int value;
      // Unparsable text falls back to the last accepted value, and parsed text outside the range
      // is clamped by SetBitrate.
      if (!int.TryParse(BitrateTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
      {
        value = Bitrate;
      }

      SetBitrate(value);
      DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
    }
  }
}
