/*
 * Drives the session view's modal overlay, which shows bridge message boxes, credential prompts,
 * progress waits and the host-elevation wait. ShowDialog is the common entry point. It stores the
 * dialog type and retry flag in _currentDialogType and _currentDialogRetry, collapses every panel,
 * and may turn errors or password prompts into the elevation wait. It then hands the final type,
 * title and text to PresentFrostedDialog, which picks the card text, icon and progress bar. The
 * password, 2FA and OS-login dialogs call ShowDialog first and then reveal their own panel, and
 * the OK and Cancel handlers act on the stored type. While the stream is down, signal-loss
 * handling catches retryable connection errors and password prompts and turns them into reconnect
 * attempts instead of cards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DalraVio.Client.Wpf.Models;
using DalraVio.Client.Wpf.Services;
using DalraVio.Session;

namespace DalraVio.Client.Wpf.Views
{
    public partial class RemoteSessionWindow : UserControl
    {
        /// <summary>
        /// Returns true when the message was consumed by signal-loss recovery and false when the
        /// caller should handle it in the usual way. For example, a retryable connection error that
        /// arrives soon after an earlier one is swallowed by the debounce, and a password prompt is
        /// answered automatically.
        /// </summary>
        private bool TryHandleSignalLossMessage(MsgBoxPayload message)
        {
            // Before the first frame is rendered, and with no signal-loss overlay showing, nothing
            // is treated as a signal loss, so startup errors and prompts still reach the normal
            // dialogs.
            if (message == null || (!_hasRenderedFrame && !_signalLossOverlayVisible))
            {
                return false;
            }

            var now = DateTime.UtcNow;

            if (IsRetryableConnectionLossMessage(message))
            {
                // This is a debounce. A second retryable error within
                // RetryableSignalLossMessageDebounceSeconds of the first is dropped, so a burst of
                // reset errors produces only one reconnect. The check is skipped while the
                // timestamp is still MinValue.
                if (_lastRetryableSignalLossMessageUtc != DateTime.MinValue &&
                    (now - _lastRetryableSignalLossMessageUtc).TotalSeconds < RetryableSignalLossMessageDebounceSeconds)
                {
                    WpfClientLog.Info("WPF ignored duplicate retryable connection error during signal-loss recovery.");
                    return true;
                }

                _lastRetryableSignalLossMessageUtc = now;
                // Age of the outage, given to the overlay. With no frame timestamp recorded it is
                // 0; if the last frame arrived 3.5 s ago it is 3.5.
                double signalLossAgeSeconds =
                    _lastFrameReceivedUtc == DateTime.MinValue
                    ? 0
                    : (now - _lastFrameReceivedUtc).TotalSeconds;
                ShowSignalLossOverlay(now, signalLossAgeSeconds, allowFastHardRestart: true);
                // These flags tell later frame and reconnect handling to give input back to the
                // viewer once recovery succeeds, and they allow a fast hard restart for this loss.
                _restoreInputAfterSignalLossFrame = true;
                _restoreInputAfterReconnectProgress = true;
                _signalLossFastHardRestartAllowed = true;
                // The wait-until and last-reconnect timestamps are reset to MinValue just before
                // the request, so this reconnect is not held back by a wait or attempt recorded
                // earlier.
                _signalLossReconnectWaitUntilUtc = DateTime.MinValue;
                _lastSignalLossReconnectUtc = DateTime.MinValue;
                // If the reconnect request is refused, there are two fallbacks. While the portable
                // service runs, the request is only postponed and the overlay text refreshed.
                // Otherwise the whole bridge session is restarted.
                if (!TryRequestSignalLossReconnect(now, "retryable-connection-error"))
                {
                    if (_portableServiceRunning)
                    {
                        WpfClientLog.Info(
                            "WPF retryable connection error reconnect was postponed while portable service is active.");
                        UpdateSignalLossOverlayText(DateTime.UtcNow);
                        return true;
                    }

                    WpfClientLog.Info(
                        "WPF retryable connection error reconnect was not accepted; restarting bridge session.");
                    RestartBridgeSession(true);
                }

                // The overlay text is refreshed with a new timestamp, taken after the reconnect or
                // restart calls, rather than with the earlier now.
                UpdateSignalLossOverlayText(DateTime.UtcNow);
                WpfClientLog.Info(
                    "WPF converted retryable connection error to signal-loss reconnect. type=" +
                    (message.Type ?? string.Empty) + ", title=" + (message.Title ?? string.Empty));
                return true;
            }

            // During signal loss, a password prompt from the host is answered with the password
            // kept in memory, so the user is not asked again for every dropped connection.
            // A re-input prompt means that password was rejected, so it gets the normal card.
            if (_signalLossOverlayVisible &&
                string.Equals(message.Type, "input-password", StringComparison.OrdinalIgnoreCase))
            {
                // If no password is remembered or no session exists, false is returned, so the
                // prompt falls through to the normal password card.
                string autoReconnectPassword = GetSignalLossReconnectPassword();
                if (string.IsNullOrWhiteSpace(autoReconnectPassword) || _session == null)
                {
                    return false;
                }

                // The OS user and OS password are empty because only the DalraVio password is
                // replayed here. The remember flag is false so the automatic resend never changes
                // stored settings.
                _bridge.Login(_session.Id, string.Empty, string.Empty, autoReconnectPassword, false);
                WpfClientLog.Info("WPF sent stored in-memory password for signal-loss reconnect.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// A message counts as retryable loss only when its type contains "error" in any case and
        /// its Retry flag is set. Only then are the title and text, lowercased, searched for known
        /// connection-reset phrases in English and Russian. For example, type "error" with Retry
        /// true and text "An existing connection was forcibly closed" matches on "forcibly closed".
        /// Type "input-password" returns false at once.
        /// </summary>
        private bool IsRetryableConnectionLossMessage(MsgBoxPayload message)
        {
            if ((message.Type ?? string.Empty).IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0 ||
                !message.Retry)
            {
                return false;
            }

            string text =
                ((message.Title ?? string.Empty) + " " + (message.Text ?? string.Empty))
                .ToLowerInvariant();
            // Both spellings of the Russian word for remote are listed, so text written with
            // either letter still matches.
            return text.Contains("10054") ||
                text.Contains("connection error") ||
                text.Contains("forcibly closed") ||
                text.Contains("forcibly reset") ||
                text.Contains("existing connection") ||
                text.Contains("принудительно разорвал") ||
                text.Contains("существующее подключение") ||
                text.Contains("удаленный хост") ||
                text.Contains("удалённый хост");
        }

        /// <summary>
        /// The password last typed in this window wins. The session password is the fallback, and
        /// an empty string is returned when neither exists, which the caller treats as no password.
        /// </summary>
        private string GetSignalLossReconnectPassword()
        {
            if (!string.IsNullOrWhiteSpace(_lastDalraVioPassword))
            {
                return _lastDalraVioPassword;
            }

            return _sessionPassword ?? string.Empty;
        }

        /// <summary>
        /// Returns true when the caller should skip the password card. During an active elevation
        /// takeover it re-shows the elevation wait dialog instead. After an elevation reconnect it
        /// only logs while password UI is suppressed.
        /// </summary>
        private bool KeepElevationWaitInsteadOfPasswordPrompt()
        {
            if (IsHostElevationTakeoverActive())
            {
                ShowHostElevationWaitDialog();
                WpfClientLog.Info("WPF kept host elevation wait instead of a password card.");
                return true;
            }

            if (!_elevationReconnectPasswordUiSuppressed)
            {
                return false;
            }

            WpfClientLog.Info("WPF skipped password card after elevation reconnect.");
            return true;
        }

        /// <summary>
        /// Exact, case-sensitive match on the prompt types that ask for a DalraVio or OS password.
        /// A null type matches none of them.
        /// </summary>
        private static bool IsElevationReconnectPasswordPrompt(string type)
        {
            return type == "input-password" ||
                type == "re-input-password" ||
                type == "session-login" ||
                type == "session-login-password" ||
                type == "session-re-login" ||
                type == "session-login-re-password";
        }

        /// <summary>
        /// The type is compared without regard to case. If the type does not match, the prompt is
        /// recognised by a resource key or phrase in the title or text, so a foreground-elevation
        /// notice sent with a generic type is still caught.
        /// </summary>
        private static bool IsForegroundElevationPrompt(string type, string title, string text)
        {
            string normalizedType = type ?? string.Empty;
            if (string.Equals(normalizedType, "on-foreground-elevated", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedType, "custom-elevated-foreground-nocancel", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string combined =
                ((title ?? string.Empty) + " " + (text ?? string.Empty)).ToLowerInvariant();
            return combined.Contains("elevated_foreground_window_tip") ||
                combined.Contains("повышенными правами") ||
                combined.Contains("higher privilege");
        }

        private void ShowDialog(string type, string title, string text, bool retry)
        {
            // Any running screenshot notice is stopped first, so its timer cannot outlive the
            // dialog that replaces it.
            StopScreenshotNotice();
            bool screenshotNotice = type == "screenshot-saved";
            // Only the screenshot-saved toast leaves mouse and keys held. Every other dialog
            // releases them so no button or key stays pressed on the remote side while the overlay
            // has input.
            if (!screenshotNotice)
            {
                ReleaseViewerMouse("local-dialog");
                ReleaseViewerKeys("local-dialog", modifiersOnly: false);
            }
            _currentDialogType = type ?? string.Empty;
            _currentDialogRetry = retry;

            // All optional panels are collapsed here. Callers such as Show2faDialog and
            // ShowOsLoginDialog must reveal their panel after this call returns.
            DialogOverlay.Visibility = Visibility.Visible;
            SessionPasswordCard.Visibility = Visibility.Collapsed;
            ApplySessionToolbarLayout();
            PlaceholderPanel.Visibility = Visibility.Collapsed;
            PasswordPanel.Visibility = Visibility.Collapsed;
            TwoFactorPanel.Visibility = Visibility.Collapsed;
            OsLoginPanel.Visibility = Visibility.Collapsed;
            RememberPasswordCheck.Visibility = Visibility.Collapsed;
            DialogInlineError.Text = string.Empty;
            DialogInlineError.Visibility = Visibility.Collapsed;

            bool isProgress = type == "connecting" || type == "wait-uac" || type == "screenshot";
            DialogProgress.Visibility = isProgress ? Visibility.Visible : Visibility.Collapsed;
            DialogCancelButton.Content = "Отмена";

            // A wait-uac message with a blank title or text falls back to the fixed host-elevation
            // wording.
            if (type == "wait-uac")
            {
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = HostElevationWaitTitle;
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    text = HostElevationWaitText;
                }
            }

            _viewModel.DialogTitle = string.IsNullOrWhiteSpace(title) ? "Сообщение" : title;
            _viewModel.DialogText = string.IsNullOrWhiteSpace(text) ? string.Empty : text;

            // "rejected" is matched without regard to case, while the "error" substring and the
            // re-prompt types are matched as written. For example, "session-re-login" counts as an
            // error and shows the error styling, while "ERROR" would not.
            bool isError = string.Equals(type, "rejected", StringComparison.OrdinalIgnoreCase) ||
                (type != null && (type.Contains("error") || type == "re-input-password" ||
                    type == "session-re-login" || type == "session-login-re-password"));
            // On a wait-uac message, the takeover is marked, the acknowledgement is journaled
            // once, the password UI is suppressed and the reconnect watchdog is started. A
            // reconnect is scheduled at once only when the old session has already been disposed.
            if (type == "wait-uac")
            {
                _waitingHostElevationTakeover = true;
                JournalElevationAcknowledgement();
                _elevationReconnectPasswordUiSuppressed = true;
                EnsureHostElevationReconnectWatchdog();
                if (_session == null)
                {
                    ScheduleHostElevationReconnect();
                }
            }
            else if (type == "error" && ShouldRetryHostElevationReconnect())
            {
                _hostElevationReconnectNotReady =
                    IsHostNotReadyElevationMessage(title, text);
                WpfClientLog.Info(
                    "WPF kept host elevation wait instead of a connection error dialog. notReady=" +
                    _hostElevationReconnectNotReady);
                type = "wait-uac";
                title = HostElevationWaitTitle;
                text = HostElevationWaitText;
                isError = false;
                isProgress = true;
                _waitingHostElevationTakeover = true;
                _elevationReconnectPasswordUiSuppressed = true;
                _currentDialogType = type;
                _viewModel.DialogTitle = title;
                _viewModel.DialogText = text;
                DialogProgress.Visibility = Visibility.Visible;
                EnsureHostElevationReconnectWatchdog();
                if (_session == null)
                {
                    ScheduleHostElevationReconnect();
                }
            }
            else if (_waitingHostElevationTakeover &&
                IsElevationReconnectPasswordPrompt(type))
            {
                WpfClientLog.Info("WPF kept host elevation wait instead of a password dialog.");
                type = "wait-uac";
                title = HostElevationWaitTitle;
                text = HostElevationWaitText;
                isError = false;
                isProgress = true;
                _currentDialogType = type;
                _viewModel.DialogTitle = title;
                _viewModel.DialogText = text;
                DialogProgress.Visibility = Visibility.Visible;
                EnsureHostElevationReconnectWatchdog();
            }
            else if (isError)
            {
                ClearHostElevationTakeover("dialog-error");
            }

            bool isSuccess = type == "success" || (type != null && type.Contains("success"));
            bool isCredential = type == "input-password" || type == "input-2fa" ||
                type == "custom-os-password" || type == "session-login" ||
                type == "session-login-password";
            bool noCancel = type != null && type.Contains("nocancel");

            // The cancel button is hidden for the screenshot toast, for nocancel types, for the
            // elevation wait, and for errors that offer no retry. In that last case OK is the only
            // way out.
            bool hideCancelButton = screenshotNotice || noCancel ||
                type == "wait-uac" || (isError && !retry);

            DialogCancelButton.Visibility = hideCancelButton ? Visibility.Collapsed : Visibility.Visible;
            // Progress waits and the screenshot toast have no OK button. A retry dialog turns OK
            // into a retry button with the danger style.
            DialogOkButton.Visibility = screenshotNotice || isProgress ? Visibility.Collapsed : Visibility.Visible;
            DialogOkButton.Content = retry ? "Повторить" : "ОК";
            DialogOkButton.Style = (Style)FindResource(retry ? "SessionDangerButton" : "SessionPrimaryButton");

            DialogInlineError.Visibility = Visibility.Collapsed;
            ApplyScreenshotNoticeChrome(screenshotNotice);
            // The possibly rewritten type, title and text are passed on, so an error converted
            // into the elevation wait is drawn as the UAC card.
            PresentFrostedDialog(type, title, text, isProgress, isError, isSuccess, isCredential);
            if (screenshotNotice)
            {
                StartScreenshotNotice();
            }
        }

        /// <summary>
        /// Picks the card content from the first branch that matches, so order matters. Connecting,
        /// screenshot, elevation and rejection are checked before success, then offline and
        /// image-failure errors come before generic errors, and credential prompts come last. It
        /// also writes the final strings back into the view model.
        /// </summary>
        private void PresentFrostedDialog(
            string type,
            string title,
            string text,
            bool isProgress,
            bool isError,
            bool isSuccess,
            bool isCredential)
        {
            // This is the exact text passed by the OK handler after credentials are sent. It gets
            // the login icon and an animated bar, while other connecting messages get the static
            // progress card.
            bool isConnectingWait = type == "connecting" &&
                string.Equals(text, "Вход...", StringComparison.Ordinal);
            bool isRejected = string.Equals(type, "rejected", StringComparison.OrdinalIgnoreCase);
            bool isUac = type == "wait-uac";
            string peerName = SessionPeerName();

            string cardTitle = title;
            string cardSubtitle = string.Empty;
            string cardBody = text ?? string.Empty;
            string icon = "progress";

            if (isConnectingWait)
            {
                cardTitle = OutgoingConnectWaitTitle;
                cardSubtitle = "Вход...";
                cardBody = "Пароль отправлен. Ожидаем ответ " + peerName + ".";
                icon = "login";
            }
            else if (type == "connecting")
            {
                cardTitle = string.IsNullOrWhiteSpace(title)
                    ? OutgoingConnectWaitTitle : title;
                // The subtitle falls back to OutgoingConnectWaitText when the text is blank or
                // already equals it, and the body is emptied so that text is not shown twice.
                cardSubtitle = string.IsNullOrWhiteSpace(text) || text == OutgoingConnectWaitText
                    ? OutgoingConnectWaitText : text;
                cardBody = string.Empty;
                icon = "progress";
            }
            else if (type == "screenshot")
            {
                cardTitle = string.IsNullOrWhiteSpace(title) ? "Скриншот" : title;
                cardSubtitle = string.IsNullOrWhiteSpace(text) ? "Создание скриншота..." : text;
                cardBody = string.Empty;
                icon = "progress";
            }
            else if (type == "screenshot-saved")
            {
                cardTitle = string.IsNullOrWhiteSpace(title) ? "Скриншот" : title;
                cardSubtitle = string.IsNullOrWhiteSpace(text)
                    ? "Скриншот сохранён в папку «Изображения\\DalraVio»."
                    : text;
                cardBody = string.Empty;
                icon = "screenshot";
            }
            else if (isUac)
            {
                cardTitle = HostElevationWaitTitle;
                cardSubtitle = string.Empty;
                cardBody = HostElevationWaitText;
                icon = "uac";
            }
            else if (isRejected)
            {
                cardTitle = "Подключение отклонено";
                cardSubtitle = string.IsNullOrWhiteSpace(text)
                    ? "Не удалось получить изображение удалённого экрана."
                    : text;
                cardBody = "Удалённый пользователь отклонил запрос.";
                icon = "error";
            }
            else if (isSuccess && text != null &&
                text.IndexOf("изображен", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                cardTitle = "Подключено";
                cardSubtitle = "Ожидание изображения...";
                cardBody = "Сеанс с " + peerName + " установлен. Видео появится, как только удалённый компьютер начнёт передачу.";
                icon = "success";
            }
            else if (isSuccess)
            {
                icon = "success";
            }
            else if (isError && IsPeerOfflineMessage(title, text))
            {
                cardTitle = "Пользователь не в сети";
                cardSubtitle = OfflinePeerLabel();
                cardBody = "Эта сторона сейчас не в сети. Подключение возможно, когда DalraVio там запущен.";
                icon = "offline";
            }
            else if (isError && string.Equals(title, "Ошибка подключения", StringComparison.Ordinal) &&
                text != null && text.IndexOf("изображен", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                cardSubtitle = text;
                cardBody = "Проверьте, что удалённый DalraVio запущен, и повторите подключение.";
                icon = "error";
            }
            else if (isError)
            {
                icon = "error";
            }
            else if (isCredential)
            {
                icon = "lock";
            }

            DialogTitleText.Text = string.IsNullOrWhiteSpace(cardTitle) ? "Сообщение" : cardTitle;
            DialogSubtitleText.Text = cardSubtitle ?? string.Empty;
            DialogSubtitleText.Visibility = string.IsNullOrWhiteSpace(DialogSubtitleText.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            DialogTextBlock.Text = cardBody ?? string.Empty;
            DialogTextBlock.Visibility = string.IsNullOrWhiteSpace(DialogTextBlock.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            _viewModel.DialogTitle = DialogTitleText.Text;
            // When the body is hidden, the view model text mirrors the subtitle, so it never holds
            // only a blank body.
            _viewModel.DialogText = DialogTextBlock.Visibility == Visibility.Visible
                ? DialogTextBlock.Text : DialogSubtitleText.Text;

            ShowDialogGlyph(icon);
            // The bar is animated only for the login wait and the UAC wait, and it is green only
            // for the UAC wait.
            UpdateDialogProgress(isProgress, animated: isConnectingWait || isUac,
                green: isUac);
            // A 12-unit gap below the bar appears only when body text follows it.
            DialogProgress.Margin = new Thickness(0, 0, 0, DialogTextBlock.Visibility == Visibility.Visible ? 12 : 0);
            // The body card stays visible for progress and credential dialogs even without body
            // text, because it hosts the bar or the input panels.
            bool hasVisibleBody = isProgress || DialogTextBlock.Visibility == Visibility.Visible ||
                isCredential;
            DialogBodyCard.Visibility = hasVisibleBody ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the tab label for the offline card's subtitle. It returns empty when the label
        /// is blank or is the default session caption, so no generic name is shown as the peer.
        /// </summary>
        private string OfflinePeerLabel()
        {
            string label = SessionTabLabel;
            if (string.IsNullOrWhiteSpace(label) ||
                string.Equals(label, "Сеанс", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return label;
        }

        /// <summary>
        /// The search is not case-sensitive and runs over title and text joined together.
        /// </summary>
        private static bool IsPeerOfflineMessage(string title, string text)
        {
            string combined = ((title ?? string.Empty) + " " + (text ?? string.Empty));
            return combined.IndexOf("IdNotExist", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The peer is named from PeerLabel first, then RemoteId, and otherwise by a generic phrase
        /// that fits the sentences PresentFrostedDialog builds around it. It is also safe when
        /// _viewModel is null.
        /// </summary>
        private string SessionPeerName()
        {
            string label = _viewModel == null ? string.Empty : _viewModel.PeerLabel;
            if (string.IsNullOrWhiteSpace(label) && _viewModel != null)
            {
                label = _viewModel.RemoteId;
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                return label.Trim();
            }

            return "удалённым компьютером";
        }

        /// <summary>
        /// At most one glyph is visible: the one matching the name. An unknown name hides them all.
        /// </summary>
        private void ShowDialogGlyph(string icon)
        {
            DialogIconProgress.Visibility = icon == "progress" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconLogin.Visibility = icon == "login" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconUac.Visibility = icon == "uac" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconSuccess.Visibility = icon == "success" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconScreenshot.Visibility = icon == "screenshot" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconError.Visibility = icon == "error" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconOffline.Visibility = icon == "offline" ? Visibility.Visible : Visibility.Collapsed;
            DialogIconLock.Visibility = icon == "lock" ? Visibility.Visible : Visibility.Collapsed;

            // Elevation, success, screenshot, error and offline each get a fixed ARGB brush. Every
            // other glyph uses the theme's AccentSoftBrush by resource reference, so it follows
            // theme changes.
            if (icon == "uac")
            {
                DialogIconHost.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xE6, 0x9D, 0x00));
            }
            else if (icon == "success" || icon == "screenshot")
            {
                DialogIconHost.Background = new SolidColorBrush(Color.FromArgb(0x2E, 0x2F, 0xBF, 0x6B));
            }
            else if (icon == "error")
            {
                DialogIconHost.Background = new SolidColorBrush(Color.FromArgb(0x1F, 0xE0, 0x52, 0x52));
            }
            else if (icon == "offline")
            {
                DialogIconHost.Background = new SolidColorBrush(Color.FromArgb(0x1F, 0xBE, 0x40, 0x40));
            }
            else
            {
                DialogIconHost.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            }
        }

        private void UpdateDialogProgress(bool visible, bool animated, bool green)
        {
            DialogProgress.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Any earlier sweep animation is removed before anything else, so a card switching
            // from animated to static or hidden does not keep moving.
            DialogProgressTransform.BeginAnimation(
                TranslateTransform.XProperty,
                (AnimationTimeline)null);
            if (!visible)
            {
                return;
            }

            DialogProgressFill.Background = green
                ? new SolidColorBrush(Color.FromRgb(0x2F, 0xBF, 0x6B))
                : (Brush)FindResource("AccentBrush");
            // A static bar is a 140-wide fill at offset 0.
            if (!animated)
            {
                DialogProgressTransform.X = 0;
                DialogProgressFill.Width = 140;
                return;
            }

            // An animated bar is a narrower 90-wide fill. It slides from -100 to 260 every 1.4 s,
            // easing in and out and repeating forever.
            DialogProgressFill.Width = 90;
            var sweep = new DoubleAnimation(-100, 260, TimeSpan.FromSeconds(1.4))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            DialogProgressTransform.BeginAnimation(TranslateTransform.XProperty, sweep);
        }

        /// <summary>
        /// Shows the dedicated session password card in place of the frosted overlay. ShowDialog
        /// still runs first, so _currentDialogType becomes the given type and the OK handler later
        /// routes the input. The remember box is always unchecked and the field cleared, so no
        /// earlier entry is reused.
        /// </summary>
        private void ShowPasswordDialog(string type, string title, string text, bool showRemember)
        {
            ShowDialog(type, title, text, false);
            DialogOverlay.Visibility = Visibility.Collapsed;
            SessionPasswordCard.Visibility = Visibility.Visible;
            ApplySessionToolbarLayout();
            RememberSessionPasswordCheck.Visibility = showRemember ? Visibility.Visible : Visibility.Collapsed;
            RememberSessionPasswordCheck.IsChecked = false;
            SessionPasswordError.Text = string.Empty;
            SessionPasswordInput.Password = string.Empty;
            SessionPasswordHint.Visibility = Visibility.Visible;
            SessionPasswordTarget.Text = SessionPasswordTargetText();
            SessionPasswordInput.Focus();
        }

        /// <summary>
        /// Uses the same PeerLabel, then RemoteId, fallback as SessionPeerName, but builds a full
        /// "connecting to" line.
        /// </summary>
        private string SessionPasswordTargetText()
        {
            string label = _viewModel == null ? string.Empty : _viewModel.PeerLabel;
            if (string.IsNullOrWhiteSpace(label) && _viewModel != null)
            {
                label = _viewModel.RemoteId;
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                return "Подключение к " + label.Trim();
            }

            return "Подключение к удалённому компьютеру";
        }

        /// <summary>
        /// The password card has its own controls. Their values are copied into PasswordInput and
        /// RememberPasswordCheck, the fields the shared OK handler reads, before that handler is
        /// invoked.
        /// </summary>
        private void SessionPasswordOk_Click(object sender, RoutedEventArgs e)
        {
            PasswordInput.Password = SessionPasswordInput.Password;
            RememberPasswordCheck.IsChecked = RememberSessionPasswordCheck.IsChecked;
            DialogOkButton_Click(sender, e);
        }

        private void SessionPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The placeholder hint is shown only while the password box is empty.
            SessionPasswordHint.Visibility = string.IsNullOrEmpty(SessionPasswordInput.Password)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// On focus the border switches to the 2-unit accent brush, and on losing focus it returns
        /// to the 1-unit theme stroke.
        /// </summary>
        private void SessionPasswordInput_GotFocus(object sender, RoutedEventArgs e)
        {
            SessionPasswordBorder.BorderBrush = (Brush)FindResource("AccentBrush");
            SessionPasswordBorder.BorderThickness = new Thickness(2);
        }

        private void SessionPasswordInput_LostFocus(object sender, RoutedEventArgs e)
        {
            SessionPasswordBorder.SetResourceReference(Border.BorderBrushProperty, "StrokeTertiaryBrush");
            SessionPasswordBorder.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Runs after ShowDialog has collapsed every panel, then reveals the 2FA panel with an
        /// empty code field.
        /// </summary>
        private void Show2faDialog(string type, string title, string text)
        {
            ShowDialog(type, title, text, false);
            TwoFactorPanel.Visibility = Visibility.Visible;
            TwoFactorInput.Text = string.Empty;
            TwoFactorInput.Focus();
        }

        /// <summary>
        /// The DalraVio password field and its remember box appear only when the host also needs
        /// that password. Every field is cleared so the OK handler never sends leftovers.
        /// </summary>
        private void ShowOsLoginDialog(string type, string title, string text, bool requireDalraVioPassword)
        {
            ShowDialog(type, title, text, false);
            OsLoginPanel.Visibility = Visibility.Visible;
            PasswordPanel.Visibility = requireDalraVioPassword ? Visibility.Visible : Visibility.Collapsed;
            RememberPasswordCheck.Visibility = requireDalraVioPassword ? Visibility.Visible : Visibility.Collapsed;
            OsUsernameInput.Text = string.Empty;
            OsPasswordInput.Password = string.Empty;
            PasswordInput.Password = string.Empty;
            OsUsernameInput.Focus();
        }

        private void FrostedCard_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Senders that are not a Border, and layouts of zero width or height, are ignored, so
            // no empty clip geometry is set.
            if (!(sender is Border card) || e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
            {
                return;
            }

            // Clip children to the rounded shape so the frosted stack respects the visual
            // corners instead of leaking square edges past the border radius.
            card.Clip = new RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                14, 14);
        }

        /// <summary>
        /// Undoes ShowDialog for both the frosted overlay and the password card, stopping the
        /// screenshot notice and the progress sweep.
        /// </summary>
        private void HideDialog()
        {
            StopScreenshotNotice();
            ApplyScreenshotNoticeChrome(false);
            DialogOverlay.Visibility = Visibility.Collapsed;
            SessionPasswordCard.Visibility = Visibility.Collapsed;
            ApplySessionToolbarLayout();
            // The placeholder returns only while no frame has been rendered and no signal-loss
            // overlay is showing, so it never covers a live or recovering image.
            if (!_hasRenderedFrame && !_signalLossOverlayVisible)
            {
                PlaceholderPanel.Visibility = Visibility.Visible;
            }
            DialogProgress.Visibility = Visibility.Collapsed;
            DialogProgressTransform.BeginAnimation(
                TranslateTransform.XProperty,
                (AnimationTimeline)null);
            DialogInlineError.Text = string.Empty;
            DialogInlineError.Visibility = Visibility.Collapsed;
            SessionPasswordError.Text = string.Empty;
        }

        /// <summary>
        /// Focus goes back to the remote image only when the session is active and the image is
        /// visible. Both logical and keyboard focus are set, so key input reaches the viewer.
        /// </summary>
        private void FocusRemoteImageIfActive()
        {
            if (!IsSessionActive || RemoteImage == null || !RemoteImage.IsVisible)
            {
                return;
            }

            RemoteImage.Focus();
            Keyboard.Focus(RemoteImage);
        }

        private void DialogCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Notice and screenshot dialogs are dismissed locally, and a screenshot in progress is
            // stopped and its result discarded. Any other dialog's cancel closes the session host.
            if (_currentDialogType == "notice" || _currentDialogType == "notice-error" ||
                _currentDialogType == "screenshot" || _currentDialogType == "screenshot-saved")
            {
                if (_currentDialogType == "screenshot")
                {
                    StopScreenshotWait();
                    _screenshotOwner?.Discard();
                }

                HideDialog();
                FocusRemoteImageIfActive();
                return;
            }

            RequestHostClose();
        }

        /// <summary>
        /// Decides what OK does from the stored dialog type, checking in this order. Without a
        /// session it closes the host, and with a retry dialog it restarts the bridge.
        /// Informational dialogs are dismissed, a re-prompt shows the matching fresh form, and
        /// credential forms are sent. An unrecognised type closes the host.
        /// </summary>
        private void DialogOkButton_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null)
            {
                RequestHostClose();
                return;
            }

            if (_currentDialogRetry)
            {
                RestartBridgeSession();
                return;
            }

            if (_currentDialogType == "notice" || _currentDialogType == "notice-error" ||
                _currentDialogType == "elevation-error")
            {
                HideDialog();
                UpdateElevationButton();
                FocusRemoteImageIfActive();
                return;
            }

            if (_currentDialogType == "success" || (_currentDialogType != null &&
                _currentDialogType.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                HideDialog();
                FocusRemoteImageIfActive();
                return;
            }

            // Wait-uac, nocancel and custom types are dismissed locally. The exception is
            // custom-os-password, which is left out here so it reaches its own branch below.
            if (_currentDialogType == "wait-uac" || (_currentDialogType != null &&
                ((_currentDialogType.Contains("custom") && _currentDialogType != "custom-os-password") ||
                 _currentDialogType.Contains("nocancel"))))
            {
                HideDialog();
                FocusRemoteImageIfActive();
                return;
            }

            // Each re-prompt type opens the matching input form. The form's type, rather than the
            // re-prompt type, becomes the current dialog type, so the next OK press sends the
            // credentials.
            if (_currentDialogType == "re-input-password")
            {
                ShowPasswordDialog("input-password", "Требуется пароль", "Введите пароль удалённого устройства.", true);
                return;
            }

            if (_currentDialogType == "session-re-login")
            {
                ShowOsLoginDialog("session-login", "Вход", "Введите имя пользователя и пароль ОС.", false);
                return;
            }

            if (_currentDialogType == "session-login-re-password")
            {
                ShowOsLoginDialog("session-login-password", "Вход", "Введите имя пользователя ОС, пароль ОС и пароль DalraVio.", true);
                return;
            }

            if (_currentDialogType == "input-password")
            {
                string password = PasswordInput.Password;
                // Only an empty password is refused; whitespace is accepted and sent as typed.
                // Errors go to SessionPasswordError because this type is shown on the password
                // card.
                if (password.Length == 0)
                {
                    SessionPasswordError.Text = "Введите пароль.";
                    SessionPasswordInput.Focus();
                    return;
                }

                SessionPasswordError.Text = string.Empty;
                bool rememberPassword = RememberPasswordCheck.IsChecked == true;
                // The password is remembered before the offer, so signal-loss recovery can replay
                // it even when the offer fails.
                _lastDalraVioPassword = password;
                // When the offer is accepted, any queued password is dropped and the connecting
                // wait is shown. When it is refused, the password and remember choice are queued
                // and the card stays open with an error.
                if (_session != null && _bridge.OfferPassword(_session.Id, password, rememberPassword))
                {
                    _queuedSessionPassword = null;
                    _outgoingPasswordSubmitted = true;
                    ShowDialog("connecting", OutgoingConnectWaitTitle, "Вход...", false);
                }
                else
                {
                    _queuedSessionPassword = password;
                    _queuedRememberPassword = rememberPassword;
                    _outgoingPasswordSubmitted = false;
                    WpfClientLog.Info("WPF password offer was not accepted.");
                    SessionPasswordError.Text = "Не удалось отправить пароль. Повторите.";
                    SessionPasswordInput.Focus();
                }
                return;
            }

            if (_currentDialogType == "input-2fa")
            {
                // The code is trimmed, and an empty code shows an inline error without sending
                // anything.
                string code = TwoFactorInput.Text.Trim();
                if (code.Length == 0)
                {
                    DialogInlineError.Text = "Введите код.";
                    DialogInlineError.Visibility = Visibility.Visible;
                    return;
                }

                _bridge.Send2fa(_session.Id, code, TrustDeviceCheck.IsChecked == true);
                ShowDialog("connecting", OutgoingConnectWaitTitle, "Вход...", false);
                return;
            }

            if (_currentDialogType == "session-login")
            {
                string osUser = OsUsernameInput.Text.Trim();
                // OS credentials are trimmed, unlike the DalraVio password, which is sent as
                // typed.
                string osPassword = OsPasswordInput.Password.Trim();
                if (osUser.Length == 0 || osPassword.Length == 0)
                {
                    DialogInlineError.Text = "Введите имя пользователя и пароль ОС.";
                    DialogInlineError.Visibility = Visibility.Visible;
                    return;
                }

                _bridge.Login(_session.Id, osUser, osPassword, string.Empty, false);
                ShowDialog("connecting", OutgoingConnectWaitTitle, "Вход...", false);
                return;
            }

            if (_currentDialogType == "session-login-password")
            {
                string osUser = OsUsernameInput.Text.Trim();
                string osPassword = OsPasswordInput.Password.Trim();
                string dalraVioPassword = PasswordInput.Password;
                if (osUser.Length == 0 || osPassword.Length == 0 || dalraVioPassword.Length == 0)
                {
                    DialogInlineError.Text = "Введите все пароли.";
                    DialogInlineError.Visibility = Visibility.Visible;
                    return;
                }

                _bridge.Login(
                    _session.Id,
                    osUser,
                    osPassword,
                    dalraVioPassword,
                    RememberPasswordCheck.IsChecked == true);
                // The DalraVio password is remembered only after a login that included it, for use
                // in signal-loss reconnects.
                _lastDalraVioPassword = dalraVioPassword;
                ShowDialog("connecting", OutgoingConnectWaitTitle, "Вход...", false);
                return;
            }

            if (_currentDialogType == "custom-os-password")
            {
                // The OS password is sent untrimmed and the dialog closes at once, without the
                // connecting wait used by the other login paths.
                _bridge.InputOsPassword(_session.Id, PasswordInput.Password, true);
                HideDialog();
                return;
            }

            RequestHostClose();
        }

        /// <summary>
        /// Returns true when a close-success message belongs to the elevation takeover. If retrying
        /// is no longer allowed but the takeover or its wait card is still active, the session is
        /// retired and the timeout failure is shown. Otherwise the old session is retired and the
        /// elevation wait is shown while the elevated host starts.
        /// </summary>
        private bool TryReconnectHostElevationTakeover()
        {
            if (!ShouldRetryHostElevationReconnect())
            {
                if (IsHostElevationTakeoverActive() || IsWaitUacDialogVisible())
                {
                    RetireClosedElevationSession();
                    FailHostElevationReconnectTimeout();
                    return true;
                }

                return false;
            }

            // Only the first close-success time is recorded. Later ones leave the timestamp
            // unchanged.
            if (_hostElevationCloseSuccessUtc == DateTime.MinValue)
            {
                _hostElevationCloseSuccessUtc = DateTime.UtcNow;
            }

            _elevationStageJournal?.Complete();
            _elevationStageJournal?.Mark("old-host-disconnected");
            _waitingHostElevationTakeover = true;
            _hostElevationConnectBusy = false;
            _elevationReconnectPasswordUiSuppressed = true;
            RetireClosedElevationSession();
            ShowHostElevationWaitDialog();
            WpfClientLog.Info(
                "WPF close-success during host elevation takeover; delaying reconnect for the elevated host.");
            return true;
        }

        private void RetireClosedElevationSession()
        {
            if (_session == null)
            {
                return;
            }

            // The session event generation is advanced before disposal, so code comparing against
            // the earlier value can tell old-session events apart.
            Interlocked.Increment(ref _sessionEventGeneration);
            ReleaseViewerMouse("elevation-close");
            ReleaseViewerKeys("elevation-close", modifiersOnly: false);
            RetireViewerKeys();
            // The Rust fallback is not activated, because the session is being replaced rather
            // than losing its video.
            StopExternalVideoEngine(
                "host elevation close-success",
                activateRustFallback: false);
            // After disposal, the connection, transport, frame and busy flags are reset, so the
            // next session starts from a clean state. The chrome-change event then refreshes the
            // toolbar.
            _session.Dispose();
            _session = null;
            _hasConnectionType = false;
            _managedTransportStarted = false;
            _hasRenderedFrame = false;
            _hostElevationConnectBusy = false;
            RaiseSessionChromeChanged();
        }

        private void ShowHostElevationWaitDialog()
        {
            ShowDialog("wait-uac", HostElevationWaitTitle, HostElevationWaitText, false);
        }

        /// <summary>
        /// Runs at most once per takeover, as guarded by _elevationAcknowledgedInJournal. The
        /// journal is created lazily, any earlier stage is completed, and the UAC-and-restart stage
        /// begins.
        /// </summary>
        private void JournalElevationAcknowledgement()
        {
            if (_elevationAcknowledgedInJournal)
            {
                return;
            }

            _elevationStageJournal ??= ConnectionStageJournal.Create("viewer-elevation");
            _elevationStageJournal.Complete();
            _elevationStageJournal.Begin("uac-and-host-restart");
            _elevationAcknowledgedInJournal = true;
        }

        /// <summary>
        /// Calls ShouldRetryHostElevationReconnect and ignores its result. The watchdog is started
        /// only when it is not already enabled, so repeated calls leave a running timer untouched.
        /// </summary>
        private void EnsureHostElevationReconnectWatchdog()
        {
            ShouldRetryHostElevationReconnect();
            if (!_hostElevationReconnectWatchdog.IsEnabled)
            {
                _hostElevationReconnectWatchdog.Start();
            }
        }
    }
}
