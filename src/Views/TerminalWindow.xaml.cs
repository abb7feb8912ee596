/*
 * Hosts one remote terminal in a session: typed and pasted input goes out through the session
 * bridge, and responses carrying this window's terminal id are decoded into a VtScreen whose
 * render fills the output text box. The open request is sent on Loaded, and input produced before
 * the "opened" response is queued and flushed once success arrives. The flags _opened, _closed and
 * _outputFaulted gate sending, so input is dropped once the terminal is closed or faulted.
 * Rendering bumps a generation counter and schedules deferred dispatcher callbacks that keep the
 * view at the bottom only while the user has not scrolled up.
 */
using DalraVio.Client.Wpf.Services;
using DalraVio.Client.Wpf.Infrastructure;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

namespace DalraVio.Client.Wpf.Views
{
    public partial class TerminalWindow : Window
    {
        /// <summary>
        /// Shared by all windows; Interlocked.Increment in the constructor gives each window a
        /// distinct id, starting at 1, that responses are matched against.
        /// </summary>
        private static int NextTerminalId;
        private readonly DalraVioSessionBridge _bridge;
        private readonly ulong _sessionId;
        private readonly int _terminalId;
        /// <summary>
        /// Input produced before the open response; FlushPendingInput sends it in order when
        /// opening succeeds.
        /// </summary>
        private readonly List<string> _pendingInput = new List<string>();
        private readonly VtScreen _screen = new VtScreen();
        /// <summary>
        /// Holds up to 100 submitted lines, oldest first, with blank lines and immediate repeats
        /// skipped.
        /// </summary>
        private readonly List<string> _commandHistory = new List<string>();
        /// <summary>
        /// Text that was in the input box when history browsing began; it is restored when browsing
        /// moves past the newest entry.
        /// </summary>
        private string _historyDraft = string.Empty;
        private readonly TerminalTextDecoder _textDecoder = new TerminalTextDecoder();
        /// <summary>
        /// Last size applied to the screen and sent to the remote; 24x80 is the size before the
        /// first estimate.
        /// </summary>
        private uint _lastRows = 24, _lastCols = 80;
        private bool _opened;
        private bool _closed;
        /// <summary>
        /// Set once a close has been sent or the session closed the window, so Closing does not
        /// send CloseTerminal again.
        /// </summary>
        private bool _sentClose;
        /// <summary>
        /// Set by an inbox-fault response and never cleared: afterwards all output is ignored and
        /// input is refused.
        /// </summary>
        private bool _outputFaulted;
        /// <summary>
        /// True while the view should stay at the bottom; OutputScrollChanged clears it when the
        /// user scrolls more than 24 units above the end.
        /// </summary>
        private bool _followOutput = true;
        /// <summary>
        /// Index into _commandHistory while browsing; a value equal to Count means the draft line.
        /// </summary>
        private int _historyIndex;
        /// <summary>
        /// Incremented on every render so deferred placement callbacks from older renders can
        /// detect they are stale.
        /// </summary>
        private int _renderGeneration;
        private bool _outputScrollHooked;
        /// <summary>
        /// True while code moves the scroll position, so OutputScrollChanged does not treat that
        /// move as user scrolling.
        /// </summary>
        private bool _applyingFollow;

        internal TerminalWindow(ulong sessionId, DalraVioSessionBridge bridge, String remoteId)
        {
            InitializeComponent();
            DalraVio.Client.Wpf.Services.ClientThemeService.Attach(this);
            _sessionId = sessionId;
            _bridge = bridge;
            _terminalId = Interlocked.Increment(ref NextTerminalId);
            Title = String.IsNullOrWhiteSpace(remoteId) ? "Терминал" : "Терминал - " + remoteId;
            Loaded += TerminalWindow_Loaded;
            Closing += TerminalWindow_Closing;
            SizeChanged += TerminalWindow_SizeChanged;
        }

        public int TerminalId { get { return _terminalId; } }

        public void HandleTerminalResponse(string json, Byte[] outputBytes, Boolean decodeFailed)
        {
            // Responses for other terminals are ignored; a response with no terminal_id defaults
            // to this window's id and is accepted.
            if (JsonValueReader.GetInt(json, "terminal_id", _terminalId) != _terminalId) return;
            string type = JsonValueReader.GetString(json, "type");
            // An inbox fault clears the decoder and stops the window for good; every later
            // response returns at the next branch.
            if (type == "inbox-fault")
            {
                _outputFaulted = true;
                _textDecoder.Reset();
                StatusTextBlock.Text = "Потеря состояния терминала — ввод остановлен";
                AppendStatus("Очередь управления терминалом переполнена. Удалённый процесс может продолжать работу; закройте окно терминала перед повторным открытием.");
            }
            else if (_outputFaulted)
            {
                return;
            }
            else if (type == "opened") HandleOpened(json);
            else if (type == "data")
            {
                if (_closed) return;
                // A failed or missing payload resets the decoder, so decoder state from before the
                // damaged packet is not carried into later output.
                if (decodeFailed || outputBytes == null)
                {
                    _textDecoder.Reset();
                    StatusTextBlock.Text = "Ошибка вывода терминала";
                    AppendStatus("Повреждённый или слишком большой пакет вывода терминала.");
                }
                else AppendText(_textDecoder.Decode(outputBytes));
            }
            else if (type == "closed") { AppendText(_textDecoder.Finish()); _closed = true; StatusTextBlock.Text = "Терминал закрыт"; AppendStatus("Терминал закрыт, код выхода: " + JsonValueReader.GetInt(json, "exit_code", 0)); }
            else if (type == "error")
            {
                // Only an error flagged with output_gap resets the decoder; the status and message
                // are shown for every error.
                if (JsonValueReader.GetBool(json, "output_gap")) _textDecoder.Reset(); StatusTextBlock.Text = "Ошибка терминала"; AppendStatus(JsonValueReader.GetString(json, "message"));
            }
        }

        public void CloseFromSession()
        {
            // Marking the close as sent stops the Closing handler from sending CloseTerminal for a
            // terminal the session already ended.
            _sentClose = true;
            Close();
        }

        private void TerminalWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The size is estimated before the open request so the request carries it; no resize
            // is sent because OpenTerminal already passes rows and cols.
            UpdateTerminalSize(false);
            // If the request cannot be sent, the window is marked closed at once, so input is
            // refused instead of queuing without end.
            if (!_bridge.OpenTerminal(_sessionId, _terminalId, _lastRows, _lastCols))
            {
                _closed = true;
                StatusTextBlock.Text = "Терминал недоступен";
                AppendStatus("Не удалось отправить запрос открытия терминала.");
            }
            WindowForeground.Activate(this);
            TerminalInputTextBox.Focus();
            // Resize is called here unconditionally because UpdateTerminalSize returns early when
            // the estimate equals the 24x80 default, which would leave the screen unsized.
            _screen.Resize((int)_lastRows, (int)_lastCols);
        }

        private void TerminalWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Close is sent at most once and only while the terminal is live; afterwards the
            // window counts as closed either way.
            if (!_sentClose && !_closed)
            {
                _bridge.CloseTerminal(_sessionId, _terminalId);
                _sentClose = true;
            }
            _closed = true;
            _textDecoder.Reset();
        }

        private void TerminalWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizes are forwarded only while the terminal is open and not stopped; before that,
            // the open request carries the size.
            if (_opened && !_closed && !_outputFaulted) UpdateTerminalSize(true);
        }

        /// <summary>
        /// Text typed while the output box has focus goes into the input box instead of straight to
        /// the remote.
        /// </summary>
        private void TerminalOutputTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            InsertInput(e.Text);
            e.Handled = true;
        }

        private void InsertInput(String text)
        {
            if (_closed || _outputFaulted || String.IsNullOrEmpty(text)) return;
            TerminalInputTextBox.Focus();
            // Assigning SelectedText replaces the selection or inserts at the caret; the caret
            // then moves past the inserted text and the selection collapses.
            TerminalInputTextBox.SelectedText = text;
            TerminalInputTextBox.CaretIndex = TerminalInputTextBox.SelectionStart + text.Length;
            TerminalInputTextBox.SelectionLength = 0;
        }

        private void SendInputButton_Click(object sender, RoutedEventArgs e)
        {
            SubmitInput();
        }

        private void SubmitInput()
        {
            if (_closed || _outputFaulted) return;
            _followOutput = true;
            String value = TerminalInputTextBox.Text;
            // The line is sent with CRLF. If sending fails, the box and history stay unchanged so
            // the text is kept; before the terminal opens, SendWire queues the line and reports
            // success.
            if (!SendWire(value + "\r\n")) return;
            // Blank lines and repeats of the last entry are not recorded; past 100 entries the
            // oldest is dropped.
            if (!String.IsNullOrWhiteSpace(value) &&
                (_commandHistory.Count == 0 || _commandHistory[_commandHistory.Count - 1] != value))
            {
                _commandHistory.Add(value);
                if (_commandHistory.Count > 100) _commandHistory.RemoveAt(0);
            }
            // Browsing restarts at the draft position after every submit.
            _historyIndex = _commandHistory.Count;
            _historyDraft = String.Empty;
            TerminalInputTextBox.Clear();
            TerminalInputTextBox.Focus();
        }

        private void TerminalInputTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter submits; Shift+Enter is not handled here and is left to the text box.
            if ((e.Key == Key.Enter || e.Key == Key.Return) &&
                (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                SubmitInput();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Leaving the draft position saves the current text so moving Down past the newest
                // entry brings it back. With 2 entries: index 2, Up gives 1, Up gives 0, Up stays
                // 0, Down gives 1, Down gives 2 and shows the draft.
                if (_historyIndex == _commandHistory.Count) _historyDraft = TerminalInputTextBox.Text;
                _historyIndex = Math.Max(0, Math.Min(_commandHistory.Count,
                    _historyIndex + (e.Key == Key.Up ? -1 : 1)));
                TerminalInputTextBox.Text = _historyIndex == _commandHistory.Count
                    ? _historyDraft : _commandHistory[_historyIndex];
                TerminalInputTextBox.CaretIndex = TerminalInputTextBox.Text.Length;
                e.Handled = true;
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control &&
                TerminalInputTextBox.SelectionLength == 0)
            {
                // With nothing selected, Ctrl+C sends the interrupt character and discards the
                // line being typed; with a selection the key is left to copy.
                SendWire("\x03");
                TerminalInputTextBox.Clear();
                e.Handled = true;
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string text = TerminalOutputTextBox.SelectedText;
            if (!String.IsNullOrEmpty(text)) Clipboard.SetText(text);
        }

        private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PasteClipboard();
        }

        private void SelectAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            TerminalOutputTextBox.SelectAll();
        }

        private void PasteClipboard()
        {
            if (!Clipboard.ContainsText()) return;
            InsertInput(Clipboard.GetText());
        }

        private void TerminalOutputTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Key == Key.C)
                {
                    // In the output box, Ctrl+C copies a selection or else sends the interrupt
                    // character, and the key is consumed either way.
                    if (TerminalOutputTextBox.SelectionLength != 0) CopyMenuItem_Click(sender, e);
                    else SendWire("\x03");
                    e.Handled = true;
                    return;
                }
                // Ctrl+D and Ctrl+Z go straight to the remote as control characters and bypass the
                // input box.
                if (e.Key == Key.D) { SendTerminalData("\x04"); e.Handled = true; return; }
                if (e.Key == Key.Z) { SendTerminalData("\x1A"); e.Handled = true; return; }
                // Ctrl+V is consumed only when the clipboard holds text; otherwise the key passes
                // on.
                if (e.Key == Key.V && Clipboard.ContainsText()) { PasteClipboard(); e.Handled = true; return; }
            }
            if (e.Key == Key.Insert && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                PasteClipboard(); e.Handled = true; return;
            }
            // Space is inserted into the input box here and the key is consumed.
            if (e.Key == Key.Space) { InsertInput(" "); e.Handled = true; return; }
            // Keys pressed with Alt arrive as Key.System, so the real key is read from SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            String sequence = null;
            if (key == Key.Enter || key == Key.Return)
            {
                SubmitInput();
                e.Handled = true;
                return;
            }
            // Backspace, Tab and Escape map to control characters and the navigation keys to
            // VT-style escape sequences; any other key gets no sequence and is left unhandled.
            switch (key)
            {
                case Key.Back: sequence = "\x08"; break;
                case Key.Tab: sequence = "\t"; break;
                case Key.Escape: sequence = "\x1B"; break;
                case Key.Up: sequence = "\x1B[A"; break;
                case Key.Down: sequence = "\x1B[B"; break;
                case Key.Right: sequence = "\x1B[C"; break;
                case Key.Left: sequence = "\x1B[D"; break;
                case Key.Home: sequence = "\x1B[H"; break;
                case Key.End: sequence = "\x1B[F"; break;
                case Key.Delete: sequence = "\x1B[3~"; break;
                case Key.PageUp: sequence = "\x1B[5~"; break;
                case Key.PageDown: sequence = "\x1B[6~"; break;
            }
            // The escape sequence is sent, then focus moves to the input box and the key is marked
            // handled.
            if (sequence == null) return;
            SendTerminalData(sequence);
            TerminalInputTextBox.Focus();
            e.Handled = true;
        }

        // ---------------------------------------------------------------- обработка ответов/ввод

        private void HandleOpened(String json)
        {
            // The decoder is reset so decoding starts fresh for the opened terminal.
            _textDecoder.Reset();
            _opened = JsonValueReader.GetBool(json, "success");
            // After a failed open, queued input is never sent because SendWire now refuses input
            // and nothing is flushed.
            _closed = !_opened;
            if (_opened) FlushPendingInput();
            String message = JsonValueReader.GetString(json, "message");
            StatusTextBlock.Text = _opened ? "Терминал открыт" : "Терминал недоступен";
            if (!String.IsNullOrWhiteSpace(message)) AppendStatus(message);
        }

        private void FlushPendingInput()
        {
            if (_pendingInput.Count == 0) return;
            // The queue is copied and cleared before sending; since _opened is now true, SendWire
            // sends each item directly instead of queuing it again.
            String[] items = _pendingInput.ToArray();
            _pendingInput.Clear();
            foreach (String item in items) SendTerminalData(item);
        }

        private void SendTerminalData(String data)
        {
            SendWire(data);
        }

        private Boolean SendWire(String data)
        {
            // Returns false for empty data or a stopped terminal, queues the data and reports
            // success before the open response arrives, and returns false with a status message
            // when the bridge send fails.
            if (String.IsNullOrEmpty(data) || _closed || _outputFaulted) return false;
            if (!_opened) { _pendingInput.Add(data); StatusTextBlock.Text = "Ожидание открытия терминала"; return true; }
            if (!_bridge.SendTerminalInput(_sessionId, _terminalId, data)) { StatusTextBlock.Text = "Терминал недоступен"; return false; }
            return true;
        }

        // ---------------------------------------------------------------- вспомогательное

        private void UpdateTerminalSize(Boolean sendResize)
        {
            uint rows, cols;
            EstimateTerminalSize(out rows, out cols);
            // An unchanged estimate does nothing, so repeated SizeChanged events send no redundant
            // resizes.
            if (rows == _lastRows && cols == _lastCols) return;
            _lastRows = rows; _lastCols = cols;
            _screen.Resize((int)rows, (int)cols);
            RenderScreen();
            if (sendResize) _bridge.ResizeTerminal(_sessionId, _terminalId, rows, cols);
        }

        private void EstimateTerminalSize(out uint rows, out uint cols)
        {
            // Assumes about 8 units per column and 17 per row, with 640x384 before layout. For
            // example, 800x510 gives 100 columns and 30 rows, and a very small box is floored at
            // 20 columns and 5 rows.
            double width = TerminalOutputTextBox.ActualWidth > 1 ? TerminalOutputTextBox.ActualWidth : 640;
            double height = TerminalOutputTextBox.ActualHeight > 1 ? TerminalOutputTextBox.ActualHeight : 384;
            cols = (uint)Math.Max(20, (int)(width / 8));
            rows = (uint)Math.Max(5, (int)(height / 17));
        }

        private void AppendStatus(String text)
        {
            if (String.IsNullOrWhiteSpace(text)) return;
            // Status text is wrapped in CRLF so it starts and ends on its own line in the emulated
            // screen.
            AppendText("\r\n" + text + "\r\n");
        }

        private void AppendText(String text)
        {
            if (String.IsNullOrEmpty(text)) return;
            _screen.Write(text);
            RenderScreen();
        }

        private void RenderScreen()
        {
            EnsureOutputScrollHook();
            ScrollViewer scroll = OutputScroll();
            // The offset before the text swap is kept so a user who scrolled up can be put back
            // after the new layout.
            double offset = scroll == null ? 0 : scroll.VerticalOffset;
            bool follow = _followOutput;
            int generation = ++_renderGeneration;
            _applyingFollow = true;
            try
            {
                // Replacing the text and jumping to the end happen with _applyingFollow set, so
                // the scroll events they cause leave _followOutput unchanged.
                TerminalOutputTextBox.Text = _screen.Render(false);
                if (follow) ScrollOutputToEnd();
            }
            finally { _applyingFollow = false; }
            // Разметка после смены текста поначалу представляет прежний экран.
            // Отложенные попытки ставят позицию в конец только после
            // завершения разметки. Пользователь может прокрутить вверх между
            // попытками, поэтому следование за выводом повторно
            // проверяется в каждом обратном вызове.
            PlaceOutputLater(DispatcherPriority.Background, generation, follow, offset);
            PlaceOutputLater(DispatcherPriority.ContextIdle, generation, follow, offset);
        }

        private void PlaceOutputLater(DispatcherPriority priority, int generation, bool follow, double offset)
        {
            Dispatcher.BeginInvoke(priority, new Action(() =>
            {
                // A newer render supersedes this callback.
                if (generation != _renderGeneration) return;
                ScrollViewer scroll = OutputScroll();
                if (scroll == null) return;
                _applyingFollow = true;
                try
                {
                    // Following is checked again against the current flag, so a user who scrolled
                    // up after the render is not pulled down; a render made while not following
                    // restores the saved offset.
                    if (follow && _followOutput)
                    {
                        ScrollOutputToEnd();
                    }
                    else if (!follow) scroll.ScrollToVerticalOffset(offset);
                }
                finally { _applyingFollow = false; }
            }));
        }

        private void ScrollOutputToEnd()
        {
            // The caret, the text box and its inner scroll viewer are all moved to the end.
            TerminalOutputTextBox.CaretIndex = TerminalOutputTextBox.Text.Length;
            TerminalOutputTextBox.ScrollToEnd();
            ScrollViewer scroll = OutputScroll();
            if (scroll != null) scroll.ScrollToEnd();
        }

        private void EnsureOutputScrollHook()
        {
            // The hook is attached once, and only after the template supplies a scroll viewer;
            // until then each render tries again.
            if (_outputScrollHooked) return;
            ScrollViewer scroll = OutputScroll();
            if (scroll == null) return;
            scroll.ScrollChanged += OutputScrollChanged;
            _outputScrollHooked = true;
        }

        private void OutputScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only user-driven offset changes count: code-driven moves and changes caused by
            // content or viewport resizing are ignored.
            if (_applyingFollow || e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0) return;
            ScrollViewer scroll = (ScrollViewer)sender;
            // Following resumes within 24 units of the bottom or when nothing can scroll. With
            // ScrollableHeight 500, an offset of 480 keeps following and 470 stops it.
            _followOutput = scroll.ScrollableHeight <= 1 ||
                scroll.VerticalOffset >= scroll.ScrollableHeight - 24;
        }

        private ScrollViewer OutputScroll()
        {
            // ApplyTemplate ensures the template parts exist before PART_ContentHost is looked up;
            // the result is null when that part is missing or is not a ScrollViewer.
            TerminalOutputTextBox.ApplyTemplate();
            return TerminalOutputTextBox.Template == null ? null :
                TerminalOutputTextBox.Template.FindName("PART_ContentHost", TerminalOutputTextBox) as ScrollViewer;
        }
    }
}
