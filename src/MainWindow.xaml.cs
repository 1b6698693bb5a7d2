using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace Scriptia
{
    public partial class MainWindow : Window
    {
        private ScriptData _data = new ScriptData();
        // プレビューで選択中のブロック (カンマ区切りで複数) と部分 ("role" / "dialogue")
        private string _focusId;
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
            Preview.ZoomFactor = _data.Meta.ZoomFactor;
            InitializePreview();
        }

        private async void InitializePreview()
        {
            await Preview.EnsureCoreWebView2Async();
            Preview.NavigateToString(HtmlGenerator.GetHtmlSource());
        }

        // 色選択ダイアログの「作成した色」は台本と一緒に保存する
        public int[] GetCustomColors()
        {
            return _data.Meta.CustomColors;
        }

        public void SaveCustomColors(int[] colors)
        {
            _data.Meta.CustomColors = colors;
        }

        #region プレビュー

        private string Snapshot() => JsonSerializer.Serialize(_data, ScriptData.JsonOptions);

        // 台本をプレビューに描画し、選択していたブロックにフォーカスを戻す
        private void Render()
        {
            Preview.CoreWebView2?.ExecuteScriptAsync(
                $"render({Snapshot()}, {JsonSerializer.Serialize(_focusId)}, {JsonSerializer.Serialize(_focusPart)})");
        }

        private void Preview_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Render();
        }

        // Ctrl+ホイールで変えた倍率は台本に保存する
        private void Preview_ZoomFactorChanged(object sender, EventArgs e)
        {
            _data.Meta.ZoomFactor = Preview.ZoomFactor;
        }

        // ページからの通知 (JSON 文字列)
        private void Preview_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var msg = JsonSerializer.Deserialize<Dictionary<string, string>>(e.TryGetWebMessageAsString());
            msg.TryGetValue("id", out string id);
            msg.TryGetValue("text", out string text);
            Block block = _data.Blocks.Find(b => b.Id == id);

            switch (msg["type"])
            {
                case "focus":
                    _focusId = id;
                    msg.TryGetValue("part", out _focusPart);
                    break;
                // 入力中の文字はページに表示済みなので描画し直さない
                case "updateText":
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
                    _data.Blocks.Insert(_data.Blocks.IndexOf(block) + 1, newBlock);
                    _focusId = newBlock.Id;
                    _focusPart = "role";
                    Render();
                    break;
                case "toggleAlign":
                    SaveHistory(Snapshot());
                    block.Align = block.Align == "center" ? "top" : "center";
                    Render();
                    break;
            }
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
            if (from.Count == 0) return;
            to.Push(Snapshot());
            _data = JsonSerializer.Deserialize<ScriptData>(from.Pop(), ScriptData.JsonOptions);
            Render();
        }

        private void MenuUndo_Click(object sender, RoutedEventArgs e) => RestoreHistory(_undoStack, _redoStack);

        private void MenuRedo_Click(object sender, RoutedEventArgs e) => RestoreHistory(_redoStack, _undoStack);

        #endregion

        // プレビューで押されたショートカットキーも WebView2 からここへ届く
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            switch (e.Key)
            {
                case Key.Z: MenuUndo_Click(sender, e); break;
                case Key.Y: MenuRedo_Click(sender, e); break;
                default: return;
            }
            e.Handled = true;
        }
    }
}
