/*
 * Finds blocks whose role label or text contains a keyword, lists them in an editable grid, and
 * can replace the keyword across the listed blocks. Each SearchItem row wraps the live Block
 * object, so grid edits and replacements write straight into the shared ScriptData. Before a
 * change, the host's OnRequestPreSave callback runs; afterwards, OnRequestRender runs.
 * Double-clicking a row asks the host, through OnRequestJump, to go to that block by Id. Replace
 * All works with the keyword fixed by the last search, not with whatever is typed at the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Scriptia
{
    public partial class SearchWindow : Window
    {
        private ScriptData _data;
        /// <summary>
        /// This is null until the first search. Replace All does nothing while it is null or empty.
        /// </summary>
        private List<SearchItem> _allItems;
        private string _executedKeyword = null; // 直近の検索実行時のキーワードを固定保持
        /// <summary>
        /// These callbacks are supplied by the host. Each one is invoked with ?., so a callback
        /// that is not set is simply skipped.
        /// </summary>
        public Action<string> OnRequestJump { get; set; }
        public Action OnRequestPreSave { get; set; }
        public Action OnRequestRender { get; set; }

        public SearchWindow(ScriptData data)
        {
            InitializeComponent();
            _data = data;
            TxtKeyword.Focus();

            // The handlers are wired in code, so both edit events reach this window.
            GridResults.BeginningEdit += GridResults_BeginningEdit;
            GridResults.CellEditEnding += GridResults_CellEditEnding;
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            PerformSearch();
        }

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) PerformSearch();
        }

        private void PerformSearch()
        {
            string keyword = TxtKeyword.Text;
            // An empty keyword returns early and keeps the previous results and locked keyword.
            if (string.IsNullOrEmpty(keyword)) return;

            _executedKeyword = keyword; // 検索確定時のキーワードをロック保存
            _allItems = new List<SearchItem>();

            for (int i = 0; i < _data.Blocks.Count; i++)
            {
                Block b = _data.Blocks[i];
                // The label is chosen in this order: CustomRole, then the linked character's Name,
                // then the stage-direction label for "togaki" blocks. A block whose CharacterId
                // matches no character keeps an empty label, even when its Type is "togaki".
                string roleName = "";
                if (!string.IsNullOrEmpty(b.CustomRole)) roleName = b.CustomRole;
                else if (!string.IsNullOrEmpty(b.CharacterId))
                {
                    var ch = _data.Characters.FirstOrDefault(x => x.Id == b.CharacterId);
                    if (ch != null) roleName = ch.Name;
                }
                else if (b.Type == "togaki") roleName = "（ト書き）";

                bool match = false;
                // Matching is ordinal and ignores case, and it checks the label or the text. For
                // example, keyword "abc" matches the text "xABCx".
                if (roleName != null && roleName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) match = true;
                if (b.Text != null && b.Text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) match = true;

                if (match)
                {
                    // IndexDisplay is 1-based, so the block at index 0 in Blocks is shown as 1.
                    _allItems.Add(new SearchItem
                    {
                        BlockId = b.Id,
                        IndexDisplay = i + 1,
                        RoleName = roleName,
                        TargetBlock = b
                    });
                }
            }

            GridResults.ItemsSource = _allItems;

            if (_allItems.Count == 0)
            {
                MessageBox.Show("見つかりませんでした。");
            }
        }

        private void BtnReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            if (_allItems == null || _allItems.Count == 0 || string.IsNullOrEmpty(_executedKeyword)) return;
            string rep = TxtReplace.Text;

            // An empty replacement deletes the keyword, so the confirmation message says so.
            string msg = string.IsNullOrEmpty(rep)
                ? $"検索結果の {_allItems.Count} 件に含まれる「{_executedKeyword}」を【消去（削除）】しますか？"
                : $"検索結果の {_allItems.Count} 件に含まれる\n「{_executedKeyword}」を「{rep}」に置換しますか？";

            if (MessageBox.Show(msg, "置換の確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                OnRequestPreSave?.Invoke();
                int count = 0;
                foreach (var item in _allItems)
                {
                    // Replacement is ordinal and case-sensitive, unlike the search. A row that
                    // matched only by role name, or only with different letter case, is left
                    // unchanged and not counted. For example, searching "abc" finds "xABCx", but
                    // nothing in it is replaced. Role names are never changed.
                    if (item.TargetBlock.Text != null && item.TargetBlock.Text.Contains(_executedKeyword))
                    {
                        item.TargetBlock.Text = item.TargetBlock.Text.Replace(_executedKeyword, rep);
                        count++;
                    }
                }
                // Setting ItemsSource to null first makes the grid re-read every row. SearchItem
                // raises no change notifications, and assigning the same list again would not
                // count as a change.
                GridResults.ItemsSource = null;
                GridResults.ItemsSource = _allItems;
                OnRequestRender?.Invoke();

                MessageBox.Show($"{count} 箇所のセリフを処理しました。");
            }
        }

        private void GridResults_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
        }

        // セル編集終了時のコミットエンジン処理
        private void GridResults_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                // This runs before UpdateSource pushes the edited value, so at this point the
                // block still holds its pre-edit text.
                OnRequestPreSave?.Invoke();

                // セル内のTextBoxからバインディング先（SearchItem.Text ＝ TargetBlock.Text）へ値を強制流し込み
                if (e.EditingElement is TextBox txt)
                {
                    txt.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }

                // Rendering is queued at Input priority rather than run here. That way it happens
                // after the grid has finished the commit that this event comes before.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnRequestRender?.Invoke();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void GridResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GridResults.SelectedItem is SearchItem item)
            {
                // Jumping uses the block's Id rather than its list position, so the jump still
                // targets the same block if blocks are reordered.
                OnRequestJump?.Invoke(item.BlockId);
            }
        }

        /// <summary>
        /// Closing writes nothing extra, because every edit was already written into the blocks as
        /// it was made.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e) => this.Close();

        /// <summary>
        /// Each row holds a reference to the live Block, so Text reads and writes TargetBlock.Text
        /// directly. TargetBlock must be set before Text is read or written.
        /// </summary>
        public class SearchItem
        {
            public string BlockId { get; set; }
            public int IndexDisplay { get; set; }
            public string RoleName { get; set; }
            public Block TargetBlock { get; set; }

            // セリフ編集用バインディング
            public string Text
            {
                get => TargetBlock.Text;
                set => TargetBlock.Text = value;
            }
        }
    }
}
