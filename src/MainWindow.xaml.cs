/*
 * Hosts the script in a WebView2 page and keeps the ScriptData that every action works on. The
 * page is loaded once WebView2 is ready, and each Render sends the whole script as JSON, plus the
 * focused block and part, to the page's render function. The page reports edits back as JSON
 * messages that change _data in place. Undo and redo hold whole serialised scripts. Saving writes
 * indented JSON together with the window bounds and zoom, and a one-minute timer rewrites the file
 * when the script's serialised form differs from the last one read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Scriptia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the open and save dialogs, so only .json files are offered.
        /// </summary>
        private const string FileFilter = "台本ファイル (*.json)|*.json";
        /// <summary>
        /// Copy of the shared options with indentation, used only for files on disk; snapshots keep
        /// the compact options, so comparisons never depend on indentation.
        /// </summary>
        private static readonly JsonSerializerOptions IndentedJsonOptions = new JsonSerializerOptions(ScriptData.JsonOptions) { WriteIndented = true };

        /// <summary>
        /// Replaced as a whole on open, undo, redo and cancelled editing, so code must not hold on
        /// to an older instance.
        /// </summary>
        private ScriptData _data = new ScriptData();
        // 台本ファイルと、最後に読み書きした時の台本 (オートセーブの判定用)
        private string _filePath;
        /// <summary>
        /// Compared with Snapshot() by the autosave timer; it is set only after a successful read
        /// or write.
        /// </summary>
        private string _savedSnapshot;
        // プレビューで選択中のブロック (カンマ区切りで複数) と部分 ("role" / "dialogue")
        private string _focusId;
        /// <summary>
        /// Both values survive renders, undo and opening a file, so the page is asked to refocus
        /// the same id after any of them.
        /// </summary>
        private string _focusPart;
        // Undo/Redo 用のスナップショット (直列化した台本)
        private readonly Stack<string> _undoStack = new Stack<string>();
        private readonly Stack<string> _redoStack = new Stack<string>();

        // 役の色の候補 (スクリプト編集画面の色欄)
        public List<string> PastelColors { get; } = new List<string>
        {
            "White", "MistyRose", "LightPink", "PeachPuff", "LemonChiffon", "Honeydew",
            "PaleGreen", "LightCyan", "PaleTurquoise", "LightBlue", "Lavender", "Thistle"
        };

        public MainWindow()
        {
            InitializeComponent();
            // Applies the default zoom of the empty script before any file is opened.
            Preview.ZoomFactor = _data.Meta.ZoomFactor;
            // Not awaited: the constructor returns while WebView2 starts, and the first render
            // comes from NavigationCompleted.
            InitializePreview();

            // DispatcherTimer ticks on the UI thread, so the tick can read _data without locking.
            var autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            autoSaveTimer.Tick += AutoSaveTimer_Tick;
            autoSaveTimer.Start();
        }

        private async void InitializePreview()
        {
            await Preview.EnsureCoreWebView2Async();
            // The page holds no script data yet; Render fills it once navigation completes.
            Preview.NavigateToString(HtmlGenerator.GetHtmlSource());
        }

        // 色選択ダイアログの「作成した色」は台本と一緒に保存する
        public int[] GetCustomColors()
        {
            // May be null, since a script that never stored colours reads back with null here.
            return _data.Meta.CustomColors;
        }

        public void SaveCustomColors(int[] colors)
        {
            // Changes Meta without an undo entry, but the autosave still sees the change.
            _data.Meta.CustomColors = colors;
        }

        #region プレビュー

        /// <summary>
        /// Compact JSON of the whole script. It serves as the undo entry, the autosave comparison
        /// and the render payload, so all three cover the same fields.
        /// </summary>
        private string Snapshot() => JsonSerializer.Serialize(_data, ScriptData.JsonOptions);

        // 台本をプレビューに描画し、選択していたブロックにフォーカスを戻す
        private void Render()
        {
            // The script JSON is spliced straight into the call as an object literal. The focus id
            // and part go through Serialize, so null becomes JS null and quotes are escaped.
            // Before WebView2 is ready, CoreWebView2 is null and the call is skipped.
            Preview.CoreWebView2?.ExecuteScriptAsync(
                $"render({Snapshot()}, {JsonSerializer.Serialize(_focusId)}, {JsonSerializer.Serialize(_focusPart)})");
        }

        private void Preview_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs after every NavigateToString, including the reload after licensing, so each
            // fresh page receives the script.
            Render();
        }

        // Ctrl+ホイールで変えた倍率は台本に保存する
        private void Preview_ZoomFactorChanged(object sender, EventArgs e)
        {
            // Changes the script without an undo entry, so the autosave will write the new zoom.
            _data.Meta.ZoomFactor = Preview.ZoomFactor;
        }

        // ページからの通知 (JSON 文字列)
        private void Preview_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Every message value is a string; a missing id or text leaves that variable null.
            var msg = JsonSerializer.Deserialize<Dictionary<string, string>>(e.TryGetWebMessageAsString());
            msg.TryGetValue("id", out string id);
            msg.TryGetValue("text", out string text);
            // Null when no block has this id.
            Block block = _data.Blocks.Find(b => b.Id == id);

            switch (msg["type"])
            {
                case "focus":
                    // Only records the focus for the next render; nothing is redrawn.
                    _focusId = id;
                    msg.TryGetValue("part", out _focusPart);
                    break;
                // 入力中の文字はページに表示済みなので描画し直さない
                case "updateText":
                    // No history entry is made here; the page posts saveHistory before the update
                    // (see PreviewTests).
                    block.Text = text;
                    break;
                case "updateRole":
                    block.CustomRole = text;
                    break;
                case "updateCover":
                    _data.CoverText = text;
                    break;
                case "saveHistory":
                    SaveHistory(Snapshot());
                    break;
                case "requestRender":
                    Render();
                    break;
                case "insertBlockBelow":
                    SaveHistory(Snapshot());
                    var newBlock = new Block();
                    // If no block matched, IndexOf gives -1, so the new block goes to index 0.
                    _data.Blocks.Insert(_data.Blocks.IndexOf(block) + 1, newBlock);
                    _focusId = newBlock.Id;
                    // Focus moves to the role cell of the new row.
                    _focusPart = "role";
                    Render();
                    break;
                case "toggleAlign":
                    SaveHistory(Snapshot());
                    // Any value other than center, including the default top, becomes center;
                    // center becomes top.
                    block.Align = block.Align == "center" ? "top" : "center";
                    Render();
                    break;
            }
        }

        #endregion

        #region ファイル

        private void MenuOpen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = FileFilter };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // On failure, _data, the file path and the history stay as they were.
                _data = JsonSerializer.Deserialize<ScriptData>(File.ReadAllText(dialog.FileName), ScriptData.JsonOptions);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ファイルを開けませんでした。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 台本に保存されたウィンドウの大きさ・位置・状態と倍率に戻す
            MetaData meta = _data.Meta;
            // Set to Normal first so that the size and position apply to the restored bounds, not
            // to a maximised window.
            WindowState = WindowState.Normal;
            Width = meta.WindowWidth;
            Height = meta.WindowHeight;
            // Missing coordinates leave the window where it is.
            if (meta.WindowLeft != null) Left = meta.WindowLeft.Value;
            if (meta.WindowTop != null) Top = meta.WindowTop.Value;
            // Stored as the int value of the WPF enum, as written by SaveFile.
            WindowState = (WindowState)meta.WindowState;
            Preview.ZoomFactor = meta.ZoomFactor;

            // History of the previous script is dropped, so undo cannot cross files.
            _undoStack.Clear();
            _redoStack.Clear();
            SetFile(dialog.FileName);
            Render();
        }

        /// <summary>
        /// With no file yet, the path is null and the user is asked, as in Save As.
        /// </summary>
        private void MenuSave_Click(object sender, RoutedEventArgs e) => SaveFile(_filePath);

        private void MenuSaveAs_Click(object sender, RoutedEventArgs e) => SaveFile(null);

        // 保存先が無ければ尋ねる。ウィンドウの状態と倍率も台本と一緒に保存する。
        private void SaveFile(string path)
        {
            if (path == null)
            {
                var dialog = new SaveFileDialog { Filter = FileFilter };
                if (dialog.ShowDialog(this) != true) return;
                path = dialog.FileName;
            }

            MetaData meta = _data.Meta;
            // 最大化・最小化中も元の大きさと位置を残す
            Rect bounds = RestoreBounds;
            meta.WindowWidth = bounds.Width;
            meta.WindowHeight = bounds.Height;
            meta.WindowLeft = bounds.Left;
            meta.WindowTop = bounds.Top;
            meta.WindowState = (int)WindowState;
            meta.ZoomFactor = Preview.ZoomFactor;
            // Meta is updated before writing, so the snapshot taken after the write includes these
            // values and the autosave does not see them as a change.
            WriteFile(path);
        }

        private void WriteFile(string path)
        {
            try
            {
                File.WriteAllText(path, JsonSerializer.Serialize(_data, IndentedJsonOptions));
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存できませんでした。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Only a successful write updates the saved snapshot; after a failure the autosave
            // tries again each minute.
            SetFile(path);
        }

        // 読み書きした台本ファイルを覚え、その名前をタイトルに出す
        private void SetFile(string path)
        {
            _filePath = path;
            // Taken after the load or write, so it matches what the file holds, in compact form.
            _savedSnapshot = Snapshot();
            Title = Path.GetFileName(path) + " - Scriptia";
        }

        // オートセーブ: 最後に読み書きしてから台本が変わっていればファイルへ書き出す
        private void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            // A new script without a path is never autosaved. AutoSaveEnabled is read from the
            // script itself, so opening a file can turn autosave on or off.
            if (_data.Meta.Layout.AutoSaveEnabled && _filePath != null && Snapshot() != _savedSnapshot)
            {
                WriteFile(_filePath);
            }
        }

        // ページの印刷用 CSS (@page size: auto) は、ここで指定する用紙の大きさと向きに従う
        private async void MenuPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CoreWebView2PrintSettings settings = Preview.CoreWebView2.Environment.CreatePrintSettings();
                // 用紙は縦置きの幅×高さ (mm) で指定し、横向きでは向きで回す: B4・A3 は横、A4・B5 は縦
                var (width, height, landscape) = _data.Meta.PaperSize switch
                {
                    "A3" => (297, 420, true),
                    "A4" => (210, 297, false),
                    "B5" => (182, 257, false),
                    _ => (257, 364, true)
                };
                // PageWidth and PageHeight are in inches: A4's 210 mm gives 210 / 25.4 ≈ 8.27. Any
                // paper value not listed, B4 included, prints as 257 × 364 mm landscape.
                settings.PageWidth = width / 25.4;
                settings.PageHeight = height / 25.4;
                settings.Orientation = landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
                // With zero margins and printed backgrounds, the layout and role colours are left
                // to the page's print CSS.
                settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;

                // Any status other than Succeeded is shown by its enum name; exceptions, such as
                // WebView2 not being ready yet, go to the catch.
                CoreWebView2PrintStatus status = await Preview.CoreWebView2.PrintAsync(settings);
                if (status != CoreWebView2PrintStatus.Succeeded)
                {
                    MessageBox.Show("印刷できませんでした。(" + status + ")", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("印刷できませんでした。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region ほかの画面と用紙

        private void MenuEditScript_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot taken before opening, used both as the undo entry and to roll back a
            // cancel.
            string before = Snapshot();
            var editor = new SimpleEditorWindow(_data) { Owner = this };
            if (editor.ShowDialog() == true)
            {
                SaveHistory(before);
                // On OK the edited lists replace the script's lists; the rest of the script is
                // kept.
                _data.Blocks = editor.ResultBlocks;
                _data.Characters = editor.ResultCharacters;
            }
            else
            {
                // 編集画面は役一覧をその場で書き換えるので、開く前の台本に戻す
                _data = JsonSerializer.Deserialize<ScriptData>(before, ScriptData.JsonOptions);
            }
            // Renders in both cases, since a cancel also replaces _data.
            Render();
        }

        private void MenuSearch_Click(object sender, RoutedEventArgs e)
        {
            // The search window gets the current ScriptData and reports back through these
            // callbacks.
            var search = new SearchWindow(_data)
            {
                Owner = this,
                OnRequestJump = id =>
                {
                    // A jump focuses the dialogue part of the found block.
                    _focusId = id;
                    _focusPart = "dialogue";
                    Render();
                },
                OnRequestPreSave = () => SaveHistory(Snapshot()),
                OnRequestRender = Render
            };
            search.ShowDialog();
        }

        private void MenuLicense_Click(object sender, RoutedEventArgs e)
        {
            // 透かしはページに組み込まれるので、認証できたらページを読み込み直す (読み込み後に描画される)
            if (new PurchaseWindow { Owner = this }.ShowDialog() == true)
            {
                Preview.NavigateToString(HtmlGenerator.GetHtmlSource());
            }
        }

        // 今の用紙と表紙の設定にチェックを付ける
        private void MenuPaper_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            foreach (MenuItem item in MenuPaper.Items.OfType<MenuItem>())
            {
                // MenuCover shows the cover flag; every other item is checked when its header text
                // equals the paper size, so the header texts double as the stored values.
                item.IsChecked = item == MenuCover ? _data.ShowCoverPage : (string)item.Header == _data.Meta.PaperSize;
            }
        }

        private void MenuPaperSize_Click(object sender, RoutedEventArgs e)
        {
            // The header text becomes the stored paper size, which printing and the page read; no
            // undo entry is made.
            _data.Meta.PaperSize = (string)((MenuItem)sender).Header;
            Render();
        }

        private void MenuCover_Click(object sender, RoutedEventArgs e)
        {
            // Toggled without an undo entry.
            _data.ShowCoverPage = !_data.ShowCoverPage;
            Render();
        }

        #endregion

        #region Undo/Redo

        /// <summary>
        /// 変更の前の台本を Undo 用に積む。新しい操作を行ったら Redo 履歴は破棄。
        /// </summary>
        private void SaveHistory(string snapshot)
        {
            _undoStack.Push(snapshot);
            _redoStack.Clear();
        }

        // from の最新の状態に戻し、今の状態を to に積む
        private void RestoreHistory(Stack<string> from, Stack<string> to)
        {
            // With nothing to restore, the script and both stacks stay untouched.
            if (from.Count == 0) return;
            // Example: with undo [A] and current B, undo leaves redo [B] and restores A; redo then
            // reverses it.
            to.Push(Snapshot());
            // The whole ScriptData is replaced, Meta included, so paper size and cover settings
            // return along with the blocks.
            _data = JsonSerializer.Deserialize<ScriptData>(from.Pop(), ScriptData.JsonOptions);
            Render();
        }

        private void MenuUndo_Click(object sender, RoutedEventArgs e) => RestoreHistory(_undoStack, _redoStack);

        private void MenuRedo_Click(object sender, RoutedEventArgs e) => RestoreHistory(_redoStack, _undoStack);

        #endregion

        // プレビューで押されたショートカットキーも WebView2 からここへ届く
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl combinations are handled here; other keys reach their targets unchanged.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            switch (e.Key)
            {
                case Key.Z: MenuUndo_Click(sender, e); break;
                case Key.Y: MenuRedo_Click(sender, e); break;
                case Key.O: MenuOpen_Click(sender, e); break;
                case Key.S: MenuSave_Click(sender, e); break;
                case Key.P: MenuPrint_Click(sender, e); break;
                case Key.F: MenuSearch_Click(sender, e); break;
                // Ctrl keys not listed return before Handled is set, so their default behaviour
                // remains.
                default: return;
            }
            e.Handled = true;
        }
    }
}
