/*
 * Shows a modal yes/no consent dialog and reports the answer through Confirm. Confirm picks an
 * owner window, blocks in ShowDialog and then reads Accepted. Only the accept button sets Accepted
 * to true, so closing the window any other way yields false. The rounded frame is reapplied once
 * the handle exists and on every size change.
 */
using System.Windows;
using DalraVio.Client.Wpf.Services;

namespace DalraVio.Client.Wpf.Views
{
  public partial class ElevationConsentWindow : Window
  {
    /// <summary>
    /// Lets only the first button click decide, so a second click cannot reverse Accepted or set
    /// DialogResult again.
    /// </summary>
    private bool _decided;

    public ElevationConsentWindow()
    {
      InitializeComponent();
      ClientThemeService.Attach(this);

      // SourceInitialized is the first point at which the window handle exists for the frame to be
      // shaped.
      SourceInitialized += (_, __) => { ApplyWindowShape(); };
      SizeChanged += (_, __) => { ApplyWindowShape(); };
    }

    public bool Accepted { get; private set; }

    internal static bool Confirm()
    {
      var dialog = new ElevationConsentWindow();
      var owner = ResolveOwner();
      // The owner is set only when one is found; with none, the dialog opens unowned at its
      // default location.
      if (owner != null && !ReferenceEquals(owner, dialog))
      {
        dialog.Owner = owner;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }

      dialog.ShowDialog();
      return dialog.Accepted;
    }

    private static Window ResolveOwner()
    {
      var app = Application.Current;
      if (app == null)
      {
        return null;
      }

      // A visible ConnectionManagerWindow is preferred as the owner. Otherwise MainWindow is used
      // while it is visible: one never shown (a tray start) has no handle, and WPF refuses it as an
      // owner.
      foreach (Window window in app.Windows)
      {
        if (window != null && window.IsVisible && window is ConnectionManagerWindow)
        {
          return window;
        }
      }

      return app.MainWindow?.IsVisible == true ? app.MainWindow : null;
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
      if (_decided)
      {
        return;
      }

      _decided = true;
      Accepted = true;
      DialogResult = true;
    }

    private void RejectButton_Click(object sender, RoutedEventArgs e)
    {
      if (_decided)
      {
        return;
      }

      _decided = true;
      Accepted = false;
      DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
      {
        DragMove();
      }
    }

    private void ApplyWindowShape()
    {
      ClientThemeService.ApplyRoundedFrame(this);
    }
  }
}
