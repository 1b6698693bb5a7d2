/*
 * Provides a grid editor for a script's blocks and a side list of characters (roles), and converts
 * the edited rows back into blocks on save. Each incoming block is wrapped in an EditorItem shown
 * in GridEditor. The character list shows how many dialogue rows refer to each character, and it
 * is rebuilt whenever rows are added or removed or change type or linked character. Mutating
 * actions first call SaveLocalState, which pushes a full snapshot of characters and rows onto an
 * undo stack; Undo and Redo swap snapshots between two stacks and rebuild the rows. The caller
 * reads ResultBlocks and ResultCharacters after the window closes with a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Media;

namespace Scriptia
{
    public partial class SimpleEditorWindow : Window
    {
        /// <summary>
        /// Rows bound to GridEditor. Being observable lets the grid and Items_CollectionChanged
        /// react to inserts, removals and moves.
        /// </summary>
        private ObservableCollection<EditorItem> _items;
        /// <summary>
        /// Refers to the same list object as the ScriptData passed in, so adding, removing,
        /// reordering or clearing here acts on that list directly.
        /// </summary>
        private List<Character> _characters;
        /// <summary>
        /// Wrappers built by RefreshCharList that carry a dialogue count per character. It is
        /// replaced on every refresh, so selection is restored by matching each wrapper's Original
        /// reference.
        /// </summary>
        private List<SimpleDisplayCharacter> _displayList;
        /// <summary>
        /// Number of attempts for each clipboard read or write; with the 100 ms pause after each
        /// failure, a failed copy blocks the UI for about half a second.
        /// </summary>
        private const int MaxClipboardRetries = 5;

        /// <summary>
        /// Filled only by BtnSave_Click, so it stays null if the window is cancelled or closed
        /// another way.
        /// </summary>
        public List<Block> ResultBlocks { get; private set; }
        /// <summary>
        /// Set on save to the same list object as _characters, not to a copy.
        /// </summary>
        public List<Character> ResultCharacters { get; private set; }

        /// <summary>
        /// Null when the owner is missing or is not a MainWindow; every use checks for that, so
        /// colour presets and custom colours are then skipped.
        /// </summary>
        private MainWindow MainWin => Owner as MainWindow;

        public SimpleEditorWindow(ScriptData data)
        {
            // Must run first so that GridEditor, ComboCharColor and the other named controls exist
            // before they are used below.
            InitializeComponent();

            _characters = data.Characters;
            _items = new ObservableCollection<EditorItem>();

            foreach (var block in data.Blocks)
            {
                // The EditorItem constructor receives the character list alongside the block.
                var item = new EditorItem(block, _characters);
                // Subscribing each initial row lets a change of type or linked character refresh
                // the counts. Rows added later are subscribed in Items_CollectionChanged instead.
                item.PropertyChanged += EditorItem_PropertyChanged;
                _items.Add(item);
            }

            // 動的追加/削除用のフック
            _items.CollectionChanged += Items_CollectionChanged;

            // Items_CollectionChanged is hooked before binding, so later grid operations that add
            // or remove rows also keep the counts up to date.
            GridEditor.ItemsSource = _items;
            
            // 汎用キーバインド用
            GridEditor.PreviewKeyDown += GridEditor_PreviewKeyDown;
            
            // 編集開始（文字入力でのインライン編集開始を含む）直前にスナップショットを保存
            GridEditor.BeginningEdit += (s, e) => 
            {
                // Passing true skips the commit in SaveLocalState, because no edit is active yet.
                // The pushed snapshot therefore holds the row as it was before typing began.
                SaveLocalState(isBeginningEdit: true);
            };
            
            // スクリプト編集画面独自のキー操作を割り当て
            this.PreviewKeyDown += SimpleEditorWindow_PreviewKeyDown;
            // Undo/Redo用のスタック
            // 既存設定の初期化
            _undoStack = new Stack<SimpleEditorState>();
            // Both stacks start empty, so Undo and Redo do nothing until the first SaveLocalState.
            _redoStack = new Stack<SimpleEditorState>();

            // Colour presets come from the owner, which is only known once the window has been
            // shown, so this setup waits for Loaded.
            this.Loaded += (s, e) => 
            {
                if (MainWin != null)
                {
                    // Only the preset list is shared. ComboCharColor.Text can still hold any typed
                    // name or hex value.
                    ComboCharColor.ItemsSource = MainWin.PastelColors;
                }
                ComboCharColor.Text = "White"; // デフォルト
                // The first count of dialogue rows per character is drawn here.
                RefreshCharList();
            };
        }
        
        // 文字入力等でインライン編集中かを判定
        private bool IsEditing()
        {
            // A focused TextBox is taken to mean an in-cell edit. Any other TextBox with focus,
            // such as the character name field, counts as editing too.
            return Keyboard.FocusedElement is TextBox;
        }
        
        #region Undo/Redo機能
        
        /// <summary>
        /// Snapshots to return to on Ctrl+Z; the most recent one is on top.
        /// </summary>
        private Stack<SimpleEditorState> _undoStack;
        /// <summary>
        /// Snapshots taken just before an undo. SaveLocalState clears this stack, so redo works
        /// only until the next new action.
        /// </summary>
        private Stack<SimpleEditorState> _redoStack;

        // updateが必要な状態をまとめたクラス
        private class SimpleEditorState
        {
            /// <summary>
            /// Field-by-field copies of each Character, so later edits to the live objects do not
            /// change the snapshot.
            /// </summary>
            public List<Character> Characters { get; set; }
            /// <summary>
            /// Row values kept as plain data, because RestoreState builds fresh EditorItem objects
            /// from them.
            /// </summary>
            public List<EditorItemState> Items { get; set; }
        }
        
        private class EditorItemState
        {
            /// <summary>
            /// Keeping the row id lets a restored row still map to its original block id on save.
            /// </summary>
            public string OriginalId { get; set; }
            public string OriginalCharId { get; set; }
            public string TypeLabel { get; set; }
            public string CustomRole { get; set; }
            public string Text { get; set; }
            public string Note { get; set; }
            public string NoteColor { get; set; }
            public int NoteSize { get; set; }
            public string Align { get; set; }
        }

        /// <summary>
        /// Keeps PropertyChanged subscriptions matched to the rows that are present. Removed rows
        /// are unsubscribed so they no longer trigger refreshes. A Move raises this event as well,
        /// so reordering rows also recounts.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (EditorItem item in e.NewItems)
                {
                    item.PropertyChanged += EditorItem_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (EditorItem item in e.OldItems)
                {
                    item.PropertyChanged -= EditorItem_PropertyChanged;
                }
            }
            // Runs for every single change. A paste of n lines therefore recounts n times.
            RefreshCharList();
        }

        private void EditorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two properties change which character a row counts toward here.
            // CustomRole edits do not refresh, and BtnRefreshCounts_Click can be used to recount
            // after them.
            if (e.PropertyName == "TypeLabel" || e.PropertyName == "OriginalCharId")
            {
                RefreshCharList();
            }
        }
        
        /// <summary>
        /// Builds a snapshot that shares no mutable objects with the live data: new Character
        /// instances and new EditorItemState records. The only EditorItem fields kept are the ones
        /// listed here.
        /// </summary>
        private SimpleEditorState CaptureState()
        {
            return new SimpleEditorState
            {
                Characters = _characters.Select(c => new Character 
                { 
                    Id = c.Id, 
                    Name = c.Name, 
                    Color = c.Color, 
                    ActorName = c.ActorName
                }).ToList(),
                Items = _items.Select(item => new EditorItemState
                {
                    OriginalId = item.OriginalId,
                    OriginalCharId = item.OriginalCharId,
                    TypeLabel = item.TypeLabel,
                    CustomRole = item.CustomRole,
                    Text = item.Text,
                    Note = item.Note,
                    NoteColor = item.NoteColor,
                    NoteSize = item.NoteSize,
                    Align = item.Align
                }).ToList()
            };
        }
        
        /// <summary>
        /// 処理を実行する前に呼び出し、Undo用のスナップショットを保存します。
        /// </summary>
        private void SaveLocalState(bool isBeginningEdit = false)
        {
            // From any other action the pending cell and row edits are committed first, so the
            // snapshot includes text typed but not yet confirmed.
            if (!isBeginningEdit)
            {
                // 非編集操作時は念のためコミット
                GridEditor.CommitEdit(DataGridEditingUnit.Cell, true);
                // A cell commit alone leaves the row in edit mode, so the row is committed as
                // well.
                GridEditor.CommitEdit(DataGridEditingUnit.Row, true);
            }
            
            var state = CaptureState();
            // Any new snapshot makes the redo history invalid, which is why it is cleared next.
            _undoStack.Push(state);
            _redoStack.Clear(); // 新しい操作を行ったらRedo履歴は破棄
        }
        
        private void Undo()
        {
            // With nothing saved, Ctrl+Z is still marked handled by the caller but changes
            // nothing.
            if (_undoStack.Count == 0) return;
            
            // 編集中ならまずキャンセル
            if (IsEditing())
            {
                // Dropping the active edit returns the row to its values from before typing, which
                // match the snapshot that BeginningEdit pushed. Restoring that snapshot is then
                // consistent.
                GridEditor.CancelEdit();
                // Called a second time to end any edit level that is still open after the first
                // call.
                GridEditor.CancelEdit();
            }
            else
            {
                // ※念のためのコミットを通常の編集時(ダブルクリック等)のみ行う
                GridEditor.CommitEdit(DataGridEditingUnit.Cell, true);
                GridEditor.CommitEdit(DataGridEditingUnit.Row, true);
            }
            
            // The current state goes to redo before the pop, so Redo can return here. For example,
            // after three actions and two undos, the undo stack holds one snapshot and the redo
            // stack holds two.
            _redoStack.Push(CaptureState());
            var prevState = _undoStack.Pop();
            // RestoreState replaces every row object, so any references held to old EditorItems
            // become stale.
            RestoreState(prevState);
        }
        
        private void Redo()
        {
            if (_redoStack.Count == 0) return;
            
            // ※念のためのコミット
            GridEditor.CommitEdit(DataGridEditingUnit.Cell, true);
            // Pending text is committed so the snapshot pushed onto the undo stack includes it.
            GridEditor.CommitEdit(DataGridEditingUnit.Row, true);
            
            _undoStack.Push(CaptureState());
            var nextState = _redoStack.Pop();
            // The popped snapshot's Character objects go straight into _characters. They are not
            // shared with any other snapshot, because CaptureState always builds new ones.
            RestoreState(nextState);
        }
        
        private void RestoreState(SimpleEditorState state)
        {
            // Only the selected index can be kept, since every row object is about to be replaced.
            int oldSelectedIndex = GridEditor.SelectedIndex; 
            
            // リストのクリアと復元
            _characters.Clear();
            // Clear and Add change the list in place, so everything that holds the same list
            // reference, including the ScriptData passed in, sees the restored characters.
            foreach (var c in state.Characters) _characters.Add(c);
            
            foreach (var item in _items)
            {
                item.PropertyChanged -= EditorItem_PropertyChanged;
            }
            // Unhooked during the rebuild so that the Clear and each Add do not each recount. One
            // RefreshCharList runs after the loop instead.
            _items.CollectionChanged -= Items_CollectionChanged;
            _items.Clear();
            
            foreach (var itemState in state.Items)
            {
                // Rows are rebuilt with an initializer, not the block constructor; only the fields
                // stored in EditorItemState are set.
                var item = new EditorItem
                {
                    OriginalId = itemState.OriginalId,
                    OriginalCharId = itemState.OriginalCharId,
                    TypeLabel = itemState.TypeLabel,
                    CustomRole = itemState.CustomRole,
                    Text = itemState.Text,
                    Note = itemState.Note,
                    NoteColor = itemState.NoteColor,
                    NoteSize = itemState.NoteSize,
                    Align = itemState.Align
                };
                // Subscribed by hand because Items_CollectionChanged is detached while rows are
                // added.
                item.PropertyChanged += EditorItem_PropertyChanged;
                _items.Add(item);
            }
            
            _items.CollectionChanged += Items_CollectionChanged;
            
            // _displayList is rebuilt from the restored characters, so earlier wrapper objects no
            // longer match.
            RefreshCharList();
            
            // 選択行・フォーカスの復元
            if (oldSelectedIndex >= 0 && oldSelectedIndex < GridEditor.Items.Count)
            {
                GridEditor.SelectedIndex = oldSelectedIndex;
                GridEditor.ScrollIntoView(GridEditor.SelectedItem);
                // The container exists only if the row has been generated, for example after
                // ScrollIntoView. Otherwise focus is left where it is.
                if (GridEditor.ItemContainerGenerator.ContainerFromIndex(oldSelectedIndex) is DataGridRow row)
                {
                    row.Focus();
                }
            }
        }

        #endregion

        // ================== スクリプト編集画面独自のショートカットキー ==================
        private void SimpleEditorWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Undo (Ctrl+Z)
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Being a window-level Preview handler, this runs before the focused control.
                // Marking the key handled keeps a TextBox from running its own undo.
                if (e.Key == Key.Z)
                {
                    Undo();
                    e.Handled = true;
                }
                // Redo (Ctrl+Y)
                else if (e.Key == Key.Y)
                {
                    Redo();
                    e.Handled = true;
                }
            }
        }

        // ================== 汎用キー操作 ==================
        private void GridEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Read from Keyboard.Modifiers rather than from the event, so the check reflects the
            // live keyboard state.
            bool isAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            bool isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            
            // e.Key が Key.System になることがある（Altキーや一部の組み合わせで発生）
            var actualKey = e.Key == Key.System ? e.SystemKey : e.Key;

            // 1. 行の移動 (Alt + ↑ / ↓)
            if (isAlt)
            {
                if (actualKey == Key.Up)
                {
                    // The snapshot is pushed before the move is attempted, so a move blocked at
                    // the top or bottom still leaves an undo entry.
                    SaveLocalState(false);
                    MoveSelectedRows(-1);
                    e.Handled = true;
                    // Handling the key stops the DataGrid from also moving the current cell with
                    // the arrow.
                    return;
                }
                else if (actualKey == Key.Down)
                {
                    SaveLocalState(false);
                    MoveSelectedRows(1);
                    e.Handled = true;
                    return;
                }
            }
            // 2. 行のコピー (Ctrl + C)
            else if (isCtrl && actualKey == Key.C)
            {
                // Returning without Handled leaves Ctrl+C to the TextBox, which copies the
                // selected text.
                if (IsEditing()) return; // テキストボックス内のコピーは通す
                
                // シート上での行選択中（複数セルが選択されている、または行選択モード）
                if (GridEditor.SelectedCells.Count > 1 || GridEditor.SelectionUnit == DataGridSelectionUnit.FullRow)
                {
                    CopySelectedRows();
                    e.Handled = true;
                    return;
                }
            }
            // 3. 行の貼り付け (Ctrl + V)
            else if (isCtrl && actualKey == Key.V)
            {
                // While a cell is being edited, paste goes to the TextBox as usual.
                if (!IsEditing()) // シート上での操作時のみ
                {
                    SaveLocalState(false);
                    // Rows are inserted even when the clipboard is empty or unreadable, in which
                    // case only an unchanged snapshot is added.
                    PasteRows();
                    e.Handled = true;
                    return;
                }
            }
            // 4. 行の削除 (Deleteキー) - 削除前の状態を保存するため
            else if (actualKey == Key.Delete && !IsEditing())
            {
                // シート上（行選択中）でDeleteキーが押されて行が削除される直前
                if (GridEditor.SelectedItems.Count > 0)
                {
                    SaveLocalState(false);
                }
            }
        }

        // コピーした値を TSVライクに文字クリップボードへ展開
        private void CopySelectedRows()
        {
            try
            {
                var selectedItems = new List<EditorItem>();
                // The grid may list non-EditorItem entries, such as its new-item placeholder;
                // those are skipped.
                foreach (var item in GridEditor.SelectedItems)
                {
                    if (item is EditorItem block) selectedItems.Add(block);
                }
                // 必ずシート上の行の順番通りに並べ替える
                selectedItems = selectedItems.OrderBy(i => _items.IndexOf(i)).ToList();

                if (selectedItems.Count == 0) return;

                var sb = new System.Text.StringBuilder();
                foreach (var block in selectedItems)
                {
                    // Tabs separate the columns, so tabs inside the text become spaces, CR is
                    // dropped and LF becomes a literal backslash-n. For example, the text "A",
                    // tab, "B", CRLF, "C" is copied as "A B\nC", with the backslash-n as two plain
                    // characters.
                    string safeText = (block.Text ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "\\n");
                    // Three tab-separated columns in the order type, role, text; this is the
                    // layout PasteRows reads back. Note and alignment are not copied.
                    string line = $"{block.TypeLabel}\t{block.CustomRole ?? ""}\t{safeText}";
                    sb.AppendLine(line);
                }

                bool success = false;
                // クリップボードへコピー (リトライ処理)
                for (int i = 0; i < MaxClipboardRetries; i++)
                {
                    try
                    {
                        Clipboard.SetText(sb.ToString());
                        success = true;
                        break;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // The clipboard can be briefly locked by another process, which shows up
                        // as a COMException. Waiting and retrying usually gets through.
                        System.Threading.Thread.Sleep(100);
                    }
                }
                
                if (!success)
                {
                    // Shown only after every attempt has failed.
                    MessageBox.Show("コピーに失敗しました。\nクリップボードが他のアプリで使用されている可能性があります。");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("コピー中にエラーが発生しました。\n" + ex.Message);
            }
        }

        // コピーした値を展開して行挿入
        private void PasteRows()
        {
            // Stays null if every read fails, and the method then returns silently, unlike the
            // copy, which shows a message.
            string text = null;
            // クリップボードからの読み取りリトライ処理
            for (int i = 0; i < MaxClipboardRetries; i++)
            {
                try 
                { 
                    // Clipboard.GetText returns an empty string when there is no text, which the
                    // check below treats like a failed read.
                    text = Clipboard.GetText(); 
                    break;
                }
                catch (System.Runtime.InteropServices.COMException) { System.Threading.Thread.Sleep(100); }
            }
            if (string.IsNullOrEmpty(text)) return;

            int insertIndex = GridEditor.SelectedIndex;
            // With no selection the lines are appended. With a selection they are inserted above
            // the selected row: selecting index 2 and pasting two lines puts them at 2 and 3, and
            // the old row moves to 4.
            if (insertIndex < 0) insertIndex = _items.Count; 

            // Blank lines are removed, so they never become empty rows.
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var item = new EditorItem();
                // Pasted rows always get a new id and no OriginalCharId. Their character count
                // comes from CustomRole by name.
                item.OriginalId = Guid.NewGuid().ToString();
                
                var cols = line.Split('\t');
                // Columns after the third are ignored, and a line with fewer than three columns is
                // taken as plain text.
                if (cols.Length >= 3)
                {
                    item.TypeLabel = cols[0];
                    item.CustomRole = cols[1];
                    // Reverses the encoding done at copy time. Any literal backslash-n sequence in
                    // the text also becomes a line break.
                    item.Text = cols[2].Replace("\\n", "\n"); 
                }
                else
                {
                    // 分割できないテキストは単純に台詞として貼り付ける
                    item.TypeLabel = "台詞"; 
                    item.CustomRole = ""; 
                    item.Text = line;
                }
                
                // Covers a line whose first column is empty, such as one starting with a tab.
                if (string.IsNullOrEmpty(item.TypeLabel))
                {
                    item.TypeLabel = "台詞";
                }

                // Each insert raises CollectionChanged, which subscribes the row and recounts.
                _items.Insert(insertIndex, item);
                // Advanced after each insert so pasted lines keep their clipboard order.
                insertIndex++;
            }
        }

        // ========================================================
        // リスト操作・その他UIロジック
        // ========================================================
        #region 補足機能のみ

        private void ListCharacters_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The list shows SimpleDisplayCharacter wrappers; Original is the live Character
            // behind one.
            var dc = ListCharacters.SelectedItem as SimpleDisplayCharacter;
            if (dc != null)
            {
                SaveLocalState(false); // Undo
                var c = dc.Original;
                int insertIndex = GridEditor.SelectedIndex;
                
                // No OriginalId is set here, so BtnSave_Click creates a new id for this row.
                // CustomRole and OriginalCharId both link the row to the character.
                var newItem = new EditorItem
                {
                    TypeLabel = "台詞",
                    CustomRole = c.Name,
                    Text = "",
                    OriginalCharId = c.Id
                };
                
                // Places the new line directly below the selected row, or at the end when nothing
                // is selected.
                if (insertIndex >= 0 && insertIndex < _items.Count)
                {
                    _items.Insert(insertIndex + 1, newItem);
                }
                else
                {
                    _items.Add(newItem);
                }
            }
        }

        private void ListCharacters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dc = ListCharacters.SelectedItem as SimpleDisplayCharacter;
            if (dc != null)
            {
                var c = dc.Original;
                // Loads the selected character into the edit fields, which BtnCharUpdate_Click
                // reads back.
                TxtCharName.Text = c.Name;
                ComboCharColor.Text = c.Color;
                TxtActorName.Text = c.ActorName;
            }
        }

        private void BtnRefreshCounts_Click(object sender, RoutedEventArgs e)
        {
            // Recounts on demand, which also covers CustomRole edits that do not trigger a refresh
            // by themselves.
            RefreshCharList();
        }

        private void BtnSelectColor_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms colour dialog; the using block disposes it when done.
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                dialog.FullOpen = true;
                
                if (MainWin != null)
                {
                    // Custom colours come from the owner so they carry over between dialogs; an
                    // empty or null array keeps the dialog's defaults.
                    var customColors = MainWin.GetCustomColors();
                    if (customColors != null && customColors.Length > 0)
                    {
                        dialog.CustomColors = customColors;
                    }
                }

                // Wraps this WPF window so the Windows Forms dialog can take it as its owner.
                var helper = new Win32Window(this);
                if (dialog.ShowDialog(helper) == System.Windows.Forms.DialogResult.OK)
                {
                    var c = dialog.Color;
                    // Formats as #RRGGBB in uppercase hex with no alpha. For example R=255, G=128,
                    // B=0 gives "#FF8000".
                    string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    ComboCharColor.Text = hex;

                    if (MainWin != null)
                    {
                        // Any changes made to the custom colour slots are passed back to the
                        // owner, but only when the dialog returns OK.
                        MainWin.SaveCustomColors(dialog.CustomColors);
                    }
                }
            }
        }

        private void BtnCharAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtCharName.Text.Trim();
            // An empty name falls back to a default role name. Adding twice without typing then
            // runs into the duplicate check.
            if (string.IsNullOrEmpty(name)) name = "新規役";
            
            // 重複チェック
            if (_characters.Any(c => c.Name == name))
            {
                MessageBox.Show($"役名「{name}」は既に存在します。");
                return;
            }

            // The snapshot is taken only after validation, so a rejected add leaves no undo entry.
            SaveLocalState(false); // Undo
            string colorVal = string.IsNullOrEmpty(ComboCharColor.Text) ? "White" : ComboCharColor.Text;
            var newChar = new Character
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                Color = colorVal,
                ActorName = TxtActorName.Text
            };
            _characters.Add(newChar);
            
            // Rebuilds _displayList so a wrapper for the new character exists before it is looked
            // up.
            RefreshCharList();
            
            // 追加した項目を選択状態にする
            var newDisp = _displayList.FirstOrDefault(d => d.Original == newChar);
            // The lookup matches by reference, so it finds this exact Character.
            if (newDisp != null)
            {
                ListCharacters.SelectedItem = newDisp;
            }

            // 入力欄を初期化
            TxtCharName.Text = "";
            TxtActorName.Text = "";
        }

        private void BtnCharUpdate_Click(object sender, RoutedEventArgs e)
        {
            var dc = ListCharacters.SelectedItem as SimpleDisplayCharacter;
            if (dc != null)
            {
                var c = dc.Original;
                string newName = TxtCharName.Text.Trim();
                string newColor = ComboCharColor.Text;

                // An empty name leaves the character unchanged, without a message.
                if (string.IsNullOrEmpty(newName)) return;

                // The duplicate check is skipped when the name is unchanged, so colour or actor
                // edits go through.
                if (c.Name != newName && _characters.Any(x => x.Name == newName))
                {
                    MessageBox.Show($"役名「{newName}」は既に存在します。");
                    return;
                }

                SaveLocalState(false); // Undo
                // Changes the live Character in place. The snapshot taken just above holds a
                // separate copy, so undo can restore the old values.
                c.Name = newName;
                c.Color = newColor;
                c.ActorName = TxtActorName.Text;
                
                RefreshCharList();
                
                // 紐付いている台詞ブロックの CustomRole も更新する
                foreach (var block in _items)
                {
                    // Only rows linked by id are renamed. Rows that matched the old name only
                    // through CustomRole keep that text.
                    if (block.OriginalCharId == c.Id)
                    {
                        // Setting CustomRole does not trigger a recount, but the count here is by
                        // id, so it stays correct.
                        block.CustomRole = newName;
                    }
                }

                // 編集した項目を再選択
                var newDisp = _displayList.FirstOrDefault(d => d.Original == c);
                if (newDisp != null)
                {
                    ListCharacters.SelectedItem = newDisp;
                }
            }
        }

        private void BtnCharDel_Click(object sender, RoutedEventArgs e)
        {
            var dc = ListCharacters.SelectedItem as SimpleDisplayCharacter;
            if (dc != null)
            {
                var c = dc.Original;
                if (MessageBox.Show($"「{c.Name}」を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    SaveLocalState(false); // Undo
                    // Rows linked to this character are not removed. Only their links are cleared
                    // below.
                    _characters.Remove(c);
                    RefreshCharList();

                    // 消えた役に紐づいていたブロックのIDをクリア
                    foreach (var block in _items)
                    {
                        if (block.OriginalCharId == c.Id)
                        {
                            // Each change of OriginalCharId raises PropertyChanged and a recount.
                            // The rows keep their CustomRole text, so on save they still match any
                            // character that has that name.
                            block.OriginalCharId = null;
                        }
                    }
                }
            }
        }
        
        private void BtnCharMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var dc = ListCharacters.SelectedItem as SimpleDisplayCharacter;
            if (dc != null)
            {
                int index = _characters.IndexOf(dc.Original);
                // Index 0 is already at the top; a character not found gives -1, which this check
                // also rejects.
                if (index > 0)
                {
                    SaveLocalState(false); // Undo
                    var item = _characters[index];
                    _characters.RemoveAt(index);
                    // Moves the character up one place by removing it and inserting it at the
                    // index above.
                    _characters.Insert(index - 1, item);
                    RefreshCharList();
                    
                    // 再選択
                    var newSel = _displayList.FirstOrDefault(d => d.Original == dc.Original);
                    // The wrapper is found again by its Original, since the display list was
                    // rebuilt.
                    if (newSel != null) ListCharacters.SelectedItem = newSel;
                }
            }
        }

        private void BtnCharMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var dc = ListCharacters.SelectedItem as SimpleDisplayCharacter;
            if (dc != null)
            {
                int index = _characters.IndexOf(dc.Original);
                // The last element cannot move down, and a not-found index of -1 is also excluded.
                if (index >= 0 && index < _characters.Count - 1)
                {
                    SaveLocalState(false); // Undo
                    var item = _characters[index];
                    _characters.RemoveAt(index);
                    // After RemoveAt the list is one shorter, so index+1 is still within range,
                    // and the item ends up one place lower.
                    _characters.Insert(index + 1, item);
                    RefreshCharList();

                    // 再選択
                    var newSel = _displayList.FirstOrDefault(d => d.Original == dc.Original);
                    if (newSel != null) ListCharacters.SelectedItem = newSel;
                }
            }
        }

        /// <summary>
        /// Recounts dialogue rows per character and rebinds the list. A row counts by its
        /// OriginalCharId when it has one, and otherwise by its CustomRole name. For example, a
        /// character with two linked rows and one unlinked row whose role equals its name shows a
        /// count of 3.
        /// </summary>
        private void RefreshCharList()
        {
            // 台詞ブロックから回数を再集計
            var idCounts = new Dictionary<string, int>();
            var nameCounts = new Dictionary<string, int>();
            
            foreach (var block in _items)
            {
                // Only dialogue rows are counted, so stage directions and scene frames never add
                // to a count.
                if (block.TypeLabel != "台詞") continue;
                
                if (!string.IsNullOrEmpty(block.OriginalCharId))
                {
                    if (!idCounts.ContainsKey(block.OriginalCharId)) idCounts.Add(block.OriginalCharId, 0);
                    idCounts[block.OriginalCharId]++;
                }
                else if (!string.IsNullOrEmpty(block.CustomRole))
                {
                    if (!nameCounts.ContainsKey(block.CustomRole)) nameCounts.Add(block.CustomRole, 0);
                    nameCounts[block.CustomRole]++;
                }
            }

            _displayList = new List<SimpleDisplayCharacter>();
            foreach (var c in _characters)
            {
                int count = 0;
                if (idCounts.ContainsKey(c.Id)) count += idCounts[c.Id];
                // Counting by name as well covers pasted or hand-typed rows that have no linked
                // id. Two characters with the same name would both receive those counts.
                if (nameCounts.ContainsKey(c.Name)) count += nameCounts[c.Name];

                _displayList.Add(new SimpleDisplayCharacter
                {
                    Original = c,
                    Name = c.Name,
                    Color = c.Color,
                    Count = count,
                    ActorName = c.ActorName
                });
            }
            ListCharacters.ItemsSource = null; // キャッシュクリア
            ListCharacters.ItemsSource = _displayList;
        }

        // ======== 台詞・場面追加ボタン ========
        private void InsertItem(string typeLabel, string text = "")
        {
            // Uses the same snapshot-first order as the other edits, so one Ctrl+Z removes the
            // inserted row.
            SaveLocalState(false); // Undo
            int idx = GridEditor.SelectedIndex;
            var newItem = new EditorItem
            {
                OriginalId = Guid.NewGuid().ToString(),
                TypeLabel = typeLabel,
                CustomRole = typeLabel == "ト書き" ? "" : "場面",
                Text = text
            };
            
            int insertAt;
            if (idx >= 0 && idx < _items.Count)
            {
                // Inserts below the selected row, or appends when nothing is selected.
                insertAt = idx + 1;
                _items.Insert(insertAt, newItem);
            }
            else
            {
                insertAt = _items.Count;
                _items.Add(newItem);
            }

            // Selecting and scrolling to the new row lets the user type into it straight away.
            GridEditor.SelectedIndex = insertAt;
            GridEditor.ScrollIntoView(newItem);
        }

        private void BtnAddTogaki_Click(object sender, RoutedEventArgs e)
        {
            InsertItem("ト書き");
        }

        private void BtnAddScene1_Click(object sender, RoutedEventArgs e)
        {
            // Each button passes the label that BtnSave_Click maps to a block type.
            InsertItem("枠(一)", "");
        }

        private void BtnAddScene2_Click(object sender, RoutedEventArgs e)
        {
            InsertItem("枠(二)", "");
        }

        // 行の上下移動処理
        private void MoveSelectedRows(int direction)
        {
            try
            {
                // 編集中のセルを確定させる
                GridEditor.CommitEdit(DataGridEditingUnit.Cell, true);
                GridEditor.CommitEdit(DataGridEditingUnit.Row, true);

                var selectedItems = new List<EditorItem>();
                foreach (var item in GridEditor.SelectedItems)
                {
                    if (item is EditorItem block) selectedItems.Add(block);
                }

                if (selectedItems.Count == 0) return;

                // Sorted positions let the edge checks below look only at the first and last
                // selected rows.
                var indices = selectedItems.Select(i => _items.IndexOf(i)).OrderBy(i => i).ToList();
                
                // 上へ動かせない時
                if (direction < 0 && indices.First() == 0) return;
                // 下へ動かせない時
                if (direction > 0 && indices.Last() == _items.Count - 1) return;

                // Moving down starts from the bottom so a row never swaps with a selected
                // neighbour still waiting to move. For example, with rows 2 and 3 moving down, 3
                // goes to 4 first, then 2 goes to 3.
                if (direction > 0) indices.Reverse();

                var itemsToMove = new List<EditorItem>();
                foreach (int idx in indices)
                {
                    itemsToMove.Add(_items[idx]);
                }

                bool moved = false;
                foreach (var item in itemsToMove)
                {
                    // The index is looked up again for each item, because earlier moves in this
                    // loop shift positions.
                    int oldIdx = _items.IndexOf(item);
                    int newIdx = oldIdx + direction;
                    if (newIdx >= 0 && newIdx < _items.Count)
                    {
                        // Move raises CollectionChanged, which recounts the characters once per
                        // row moved.
                        _items.Move(oldIdx, newIdx);
                        moved = true;
                    }
                }
                
                // 非編集モード状態の更新
                if (moved)
                {
                    // 選択状態を再描画
                    GridEditor.SelectedItems.Clear();
                    foreach (var item in itemsToMove)
                    {
                        GridEditor.SelectedItems.Add(item);
                    }
                    // When moving down the list is reversed, so this scrolls to the lowest moved
                    // row.
                    GridEditor.ScrollIntoView(itemsToMove.First());
                    
                    GridEditor.Focus();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // A new list is built from the current rows each time Save is pressed.
            ResultBlocks = new List<Block>();
            
            foreach (var item in _items)
            {
                var b = new Block();
                // Rows without an id, such as those added by double-clicking a character, get a
                // new id here.
                b.Id = item.OriginalId ?? Guid.NewGuid().ToString();
                b.Text = item.Text ?? "";
                b.Note = item.Note;
                b.NoteColor = item.NoteColor;
                b.NoteSize = item.NoteSize;

                // 種別逆引き
                switch (item.TypeLabel)
                {
                    case "ト書き":
                        b.Type = "togaki"; b.Align = "top"; break;
                    case "枠(一)":
                        b.Type = "scene_normal"; b.Align = "center"; break;
                    case "枠(二)":
                        b.Type = "scene_double"; b.Align = "center"; break;
                    case "表紙":
                        b.Type = "cover"; b.Align = "center"; break;
                    case "配役表":
                        b.Type = "cast_list"; b.Align = "top"; break;
                    default:
                        b.Type = "dialogue"; b.Align = string.IsNullOrEmpty(item.Align) ? "top" : item.Align; break;
                }

                // キャラクター紐付けの最終検索
                Character matched = null;
                // The link is resolved by name, not by OriginalCharId, and only for dialogue rows.
                // A dialogue row whose role no longer names a character is saved with its role
                // text and no character id.
                if (item.TypeLabel == "台詞" && !string.IsNullOrEmpty(item.CustomRole))
                {
                    // Both sides are trimmed before comparing; if several characters share the
                    // name, the first in list order wins.
                    matched = _characters.FirstOrDefault(c => c.Name.Trim() == item.CustomRole.Trim());
                }

                if (matched != null)
                {
                    b.CharacterId = matched.Id;
                    // A matched row stores the character id and an empty role, so its name comes
                    // from the character.
                    b.CustomRole = "";
                }
                else
                {
                    b.CharacterId = null;
                    // Other block types keep their CustomRole text, such as the 場面 label set by
                    // InsertItem.
                    b.CustomRole = item.CustomRole;
                }

                ResultBlocks.Add(b);
            }

            // The same list instance that was edited is handed back, not a copy.
            ResultCharacters = _characters;
            // In a window opened with ShowDialog, setting DialogResult already closes it; the
            // caller sees true.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // ResultBlocks and ResultCharacters are left unset, and the caller sees false.
            DialogResult = false;
            Close();
        }
    }
}
