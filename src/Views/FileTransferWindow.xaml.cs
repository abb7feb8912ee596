/*
 * Hosts a two-pane local and remote file browser whose state and operations live in
 * FileTransferViewModel. The window turns clicks, keys and path edits into view-model calls and
 * shows prompts and errors. The view model starts on Loaded and is disposed on Closed, and closing
 * must be confirmed while transfers run. A wake lock taken in the constructor, if enabled, is
 * released on Closed. Password, two-factor and overwrite prompts share one inline dialog whose
 * editors are reshaped whenever the dialog type or visibility changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.ViewModels;

namespace DalraVio.Client.Wpf.Views
{
  public partial class FileTransferWindow : Window
  {
    private readonly FileTransferViewModel _viewModel;
    private OutgoingSessionWakeLockService _outgoingWakeLock;
    private readonly DalraVioSessionBridge _wakeLockBridge = new DalraVioSessionBridge();
    /// <summary>
    /// Holds the last path each pane accepted, so a repeat of the same text, such as Return and
    /// then losing focus, can be skipped.
    /// </summary>
    private string _lastAppliedLocalPath = string.Empty;
    private string _lastAppliedRemotePath = string.Empty;

    public FileTransferWindow(string remoteId)
      : this(remoteId, string.Empty, false)
    {
    }

    public FileTransferWindow(string remoteId, string sessionPassword, bool forceRelay)
      : this(remoteId, sessionPassword, forceRelay, null)
    {
    }

    internal FileTransferWindow(string remoteId, string sessionPassword, bool forceRelay, ManagedFileSessionConfiguration managedConfiguration)
      : this(remoteId, sessionPassword, forceRelay, managedConfiguration, false)
    {
    }

    internal FileTransferWindow(string remoteId, string sessionPassword, bool forceRelay, ManagedFileSessionConfiguration managedConfiguration, bool trustAcceptedSession)
    {
      InitializeComponent();
      ClientThemeService.Attach(this);

      _viewModel = new FileTransferViewModel(remoteId, sessionPassword, forceRelay, managedConfiguration, trustAcceptedSession);
      DataContext = _viewModel;
      // Only these two properties change which editors the shared dialog needs.
      _viewModel.PropertyChanged += (_, args) =>
      {
        if (args.PropertyName == "DialogType" || args.PropertyName == "IsDialogVisible")
        {
          UpdateDialogEditors();
        }
      };

      Loaded += FileTransferWindow_Loaded;
      Closing += FileTransferWindow_Closing;
      Closed += FileTransferWindow_Closed;
      // May return null, which Closed checks before disposing.
      _outgoingWakeLock = OutgoingSessionWakeLockService.AcquireIfEnabled(_wakeLockBridge);
    }

    internal void BindDesktopSession(ulong desktopSessionId)
    {
      _viewModel.BoundDesktopSessionId = desktopSessionId;
    }

    private void FileTransferWindow_Loaded(object sender, RoutedEventArgs e)
    {
      _viewModel.Start();
    }

    private void FileTransferWindow_Closed(object sender, EventArgs e)
    {
      _viewModel.Dispose();
      // Nulled after disposal so the lock is not released twice.
      if (_outgoingWakeLock != null)
      {
        _outgoingWakeLock.Dispose();
        _outgoingWakeLock = null;
      }
    }

    private void FileTransferWindow_Closing(object sender, CancelEventArgs e)
    {
      if (!_viewModel.HasActiveTransferJobs)
      {
        return;
      }

      // Any answer other than Yes keeps the window open and the transfers running.
      if (MessageBox.Show(this, "Есть активная передача файлов. Закрыть окно и прервать текущие операции?", "DalraVio", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
      {
        e.Cancel = true;
      }
    }

    private void LocalList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      _viewModel.OpenLocalEntry(_viewModel.SelectedLocalEntry);
    }

    private void RemoteList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      _viewModel.OpenRemoteEntry(_viewModel.SelectedRemoteEntry);
    }

    private void LocalCreateFolderButton_Click(object sender, RoutedEventArgs e)
    {
      CreateFolder(false);
    }

    private void RemoteCreateFolderButton_Click(object sender, RoutedEventArgs e)
    {
      CreateFolder(true);
    }

    private void LocalRenameButton_Click(object sender, RoutedEventArgs e)
    {
      RenameSelected(false);
    }

    private void RemoteRenameButton_Click(object sender, RoutedEventArgs e)
    {
      RenameSelected(true);
    }

    private void LocalDeleteButton_Click(object sender, RoutedEventArgs e)
    {
      DeleteSelected(false);
    }

    private void RemoteDeleteButton_Click(object sender, RoutedEventArgs e)
    {
      DeleteSelected(true);
    }

    private void LocalPathTextBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
      {
        return;
      }

      e.Handled = true;
      ApplyLocalPathText(sender as TextBox);
    }

    private void RemotePathTextBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
      {
        return;
      }

      e.Handled = true;
      ApplyRemotePathText(sender as TextBox);
    }

    private void LocalPathTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      ApplyLocalPathText(sender as TextBox);
    }

    private void RemotePathTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      ApplyRemotePathText(sender as TextBox);
    }

    private void ApplyLocalPathText(TextBox textBox)
    {
      if (textBox == null)
      {
        return;
      }

      var requestedText = textBox.Text ?? string.Empty;
      // When the trimmed text equals the last applied path, nothing is navigated.
      if (string.Equals(requestedText.Trim(), _lastAppliedLocalPath, StringComparison.Ordinal))
      {
        return;
      }

      string status;
      if (!_viewModel.NavigateLocalPath(requestedText, out status))
      {
        ShowError(status);
        // On failure the box is reset to the current path, but the last applied path is left
        // alone, so entering the same bad text tries again.
        textBox.Text = _viewModel.LocalPath;
        return;
      }

      _lastAppliedLocalPath = _viewModel.LocalPath;
    }

    private void ApplyRemotePathText(TextBox textBox)
    {
      if (textBox == null)
      {
        return;
      }

      var requestedText = textBox.Text ?? string.Empty;
      if (string.Equals(requestedText.Trim(), _lastAppliedRemotePath, StringComparison.Ordinal))
      {
        return;
      }

      string status;
      if (!_viewModel.NavigateRemotePath(requestedText, out status))
      {
        // Unlike the local pane, a failed remote path is recorded as applied and its text kept, so
        // it is not sent again when focus leaves. The reason goes to the status line instead of a
        // message box.
        _lastAppliedRemotePath = (requestedText ?? string.Empty).Trim();
        _viewModel.Status = string.IsNullOrWhiteSpace(status) ? "Удалённый путь недоступен." : status;
        return;
      }

      _lastAppliedRemotePath = _viewModel.RemotePath;
    }

    private void DialogCancelButton_Click(object sender, RoutedEventArgs e)
    {
      // For an overwrite conflict, Cancel means skip this file, and RememberInput carries the
      // choice to later conflicts.
      if (_viewModel.DialogType == "override-file-confirm")
      {
        _viewModel.SubmitOverrideFile(false, RememberInput.IsChecked == true);
        return;
      }

      _viewModel.CancelDialog();
    }

    private void DialogOkButton_Click(object sender, RoutedEventArgs e)
    {
      if (_viewModel.DialogType == "override-file-confirm")
      {
        _viewModel.SubmitOverrideFile(true, RememberInput.IsChecked == true);
        return;
      }

      if (_viewModel.DialogType == "input-2fa")
      {
        _viewModel.SubmitTwoFactor(TwoFactorInput.Text, RememberInput.IsChecked == true);
        // Clears the input after submission so the entered code does not remain in the control for
        // the next prompt.
        TwoFactorInput.Text = string.Empty;
        return;
      }

      // Any other dialog type is treated as a password prompt, and the box is emptied afterwards.
      _viewModel.SubmitPassword(PasswordInput.Password, RememberInput.IsChecked == true);
      PasswordInput.Password = string.Empty;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed)
      {
        return;
      }

      // Walks up the visual tree so a press on or inside a header button is left to the button
      // instead of starting a drag.
      var element = e.OriginalSource as DependencyObject;
      while (element != null)
      {
        if (element is Button)
        {
          return;
        }

        element = System.Windows.Media.VisualTreeHelper.GetParent(element);
      }

      // DragMove throws InvalidOperationException if the left button is no longer down, and the
      // drag is then skipped.
      try
      {
        DragMove();
      }
      catch (InvalidOperationException)
      {
      }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
      WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void UpdateDialogEditors()
    {
      // The first and the repeated password prompts both use the password box.
      var isPassword = _viewModel.DialogType == "input-password" || _viewModel.DialogType == "re-input-password";
      var isTwoFactor = _viewModel.DialogType == "input-2fa";
      var isOverrideFile = _viewModel.DialogType == "override-file-confirm";

      PasswordInput.Visibility = isPassword ? Visibility.Visible : Visibility.Collapsed;
      TwoFactorInput.Visibility = isTwoFactor ? Visibility.Visible : Visibility.Collapsed;
      // Remember shows for all three prompt kinds; for other dialog types only the buttons remain,
      // with their default captions.
      RememberInput.Visibility = isPassword || isTwoFactor || isOverrideFile ? Visibility.Visible : Visibility.Collapsed;
      RememberInput.Content = isOverrideFile ? "Запомнить для всех конфликтов" : "Запомнить";
      DialogCancelButton.Content = isOverrideFile ? "Пропустить" : "Отмена";
      DialogOkButton.Content = isOverrideFile ? "Заменить" : "OK";
      DialogIcon.Text = isPassword || isTwoFactor ? "⚿" : (isOverrideFile ? "⇄" : "▣");

      if (isPassword)
      {
        PasswordInput.Focus();
      }
      else if (isTwoFactor)
      {
        TwoFactorInput.Focus();
      }
    }

    private void CreateFolder(bool isRemote)
    {
      // A null name means the prompt was cancelled. Empty or invalid names are left to the view
      // model, whose status text becomes the error.
      var name = Prompt("Создать папку", "Введите имя папки:", "Новая папка");
      if (name == null)
      {
        return;
      }

      string status;
      if (!_viewModel.CreateFolder(isRemote, name, out status))
      {
        ShowError(status);
      }
    }

    private void RenameSelected(bool isRemote)
    {
      // The selection is checked here so the rename prompt can start from the current name.
      var entry = isRemote ? _viewModel.SelectedRemoteEntry : _viewModel.SelectedLocalEntry;
      if (entry == null)
      {
        ShowError("Выберите файл или папку.");
        return;
      }

      var name = Prompt("Переименовать", "Введите новое имя:", entry.Name);
      if (name == null)
      {
        return;
      }

      string status;
      if (!_viewModel.RenameSelected(isRemote, name, out status))
      {
        ShowError(status);
      }
    }

    private void DeleteSelected(bool isRemote)
    {
      var entry = isRemote ? _viewModel.SelectedRemoteEntry : _viewModel.SelectedLocalEntry;
      if (entry == null)
      {
        ShowError("Выберите файл или папку.");
        return;
      }

      // Asks before deleting, and any answer other than Yes leaves the entry as it is.
      if (MessageBox.Show(this, "Удалить \"" + entry.Name + "\"?", "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
      {
        return;
      }

      string error;
      string status;
      if (!_viewModel.DeleteSelected(isRemote, out error, out status))
      {
        ShowError(status);
      }
    }

    private string Prompt(string title, string prompt, string initialValue)
    {
      // Owned by this window so it stays above it. Returns null on cancel, otherwise the entered
      // Value.
      var dialog = new TextPromptWindow(title, prompt, initialValue);
      dialog.Owner = this;
      if (dialog.ShowDialog() != true)
      {
        return null;
      }

      return dialog.Value;
    }

    private void ShowError(string text)
    {
      // Empty or whitespace status text falls back to a generic failure message.
      MessageBox.Show(this, string.IsNullOrWhiteSpace(text) ? "Операция не выполнена." : text, "DalraVio", MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }
  }
}
