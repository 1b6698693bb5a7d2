/*
 * Holds one editable row of the script editor as bindable properties, filled from a Block and the
 * character list. The Block constructor turns the stored type into a display label and, when the
 * block has no custom role, shows the linked character's name instead. Every property setter goes
 * through Set, which raises PropertyChanged with the calling property's name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Scriptia
{
    /// <summary>
    /// スクリプト編集画面の表の1行。保存時に Block へ戻される (SimpleEditorWindow.BtnSave_Click)。
    /// </summary>
    public class EditorItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Taken from the source block so the row still knows its block and character after the
        /// visible fields are edited.
        /// </summary>
        private string _originalId;
        private string _originalCharId;
        private string _typeLabel;
        private string _customRole;
        private string _text;
        private string _note;
        private string _noteColor;
        private int _noteSize;
        private string _align;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Leaves every string null and NoteSize at 0.
        /// </summary>
        public EditorItem()
        {
        }

        public EditorItem(Block block, List<Character> characters)
        {
            OriginalId = block.Id;
            OriginalCharId = block.CharacterId;
            // 種別の表示名 (BtnSave_Click の逆引き)
            switch (block.Type)
            {
                case "togaki": TypeLabel = "ト書き"; break;
                case "scene_normal": TypeLabel = "枠(一)"; break;
                case "scene_double": TypeLabel = "枠(二)"; break;
                case "cover": TypeLabel = "表紙"; break;
                case "cast_list": TypeLabel = "配役表"; break;
                // Any other type, including the default dialogue type, is shown as 台詞.
                default: TypeLabel = "台詞"; break;
            }
            // 役名が空なら紐付いた役の名前を表示する (保存時はこの名前で役に紐付け直す)
            CustomRole = string.IsNullOrEmpty(block.CustomRole)
                ? characters.FirstOrDefault(c => c.Id == block.CharacterId)?.Name
                : block.CustomRole;
            // CustomRole is now null if the block has no role and no character has the block's
            // CharacterId.
            Text = block.Text;
            Note = block.Note;
            NoteColor = block.NoteColor;
            NoteSize = block.NoteSize;
            Align = block.Align;
        }

        public string OriginalId { get => _originalId; set => Set(ref _originalId, value); }
        public string OriginalCharId { get => _originalCharId; set => Set(ref _originalCharId, value); }
        public string TypeLabel { get => _typeLabel; set => Set(ref _typeLabel, value); }
        public string CustomRole { get => _customRole; set => Set(ref _customRole, value); }
        public string Text { get => _text; set => Set(ref _text, value); }
        public string Note { get => _note; set => Set(ref _note, value); }
        public string NoteColor { get => _noteColor; set => Set(ref _noteColor, value); }
        public int NoteSize { get => _noteSize; set => Set(ref _noteSize, value); }
        public string Align { get => _align; set => Set(ref _align, value); }

        /// <summary>
        /// Raises the event on every assignment, even when the value is unchanged; CallerMemberName
        /// supplies the property name, for example "Text".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
