/*
 * Defines the document model that is saved as JSON. A ScriptData root holds metadata, a character
 * list, an ordered block list and the cover and cast text. MetaData holds the title, the paper
 * size, the layout settings and the saved window and zoom state, and LayoutConfig groups fonts,
 * sizes, margins and paging limits. Most properties have initializers, so a JSON file that leaves
 * a field out loads with the default shown here. Blocks refer to characters by CharacterId, which
 * is matched against Character.Id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Scriptia
{
    public class ScriptData
    {
        // プレビュー・台本ファイル・Undo 用スナップショットに共通の JSON 設定
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// These initializers keep Meta, Characters and Blocks non-null for new documents and for
        /// JSON that omits the property. Code that iterates them, such as the search loop, relies
        /// on this.
        /// </summary>
        public MetaData Meta { get; set; } = new MetaData();
        public List<Character> Characters { get; set; } = new List<Character>();
        /// <summary>
        /// List order is script order. Search results number each block by its 1-based position in
        /// this list.
        /// </summary>
        public List<Block> Blocks { get; set; } = new List<Block>();

        public string CoverText { get; set; } = "";
        public string CastText { get; set; } = "";

        /// <summary>
        /// This has no initializer, so it is false unless set or loaded.
        /// </summary>
        public bool ShowCoverPage { get; set; }
    }

    public class MetaData
    {
        public string Title { get; set; } = "新規台本";
        public string PaperSize { get; set; } = "B4";
        public LayoutConfig Layout { get; set; } = new LayoutConfig();

        // カラーパレット永続化対応 (カスタム保存カラー)
        public int[] CustomColors { get; set; } = null;

        // アプリケーション UI 状態の永続保存用
        public double WindowWidth { get; set; } = 1024;
        public double WindowHeight { get; set; } = 700;
        /// <summary>
        /// Null means no position has been saved. This keeps "no position" distinct from a real
        /// saved coordinate of 0.
        /// </summary>
        public double? WindowLeft { get; set; } = null;
        public double? WindowTop { get; set; } = null;
        public int WindowState { get; set; } = 0; // 0: Normal, 1: Minimized, 2: Maximized

        public double ZoomFactor { get; set; } = 0.78;
    }

    public class LayoutConfig
    {
        public string FontFamily { get; set; } = "BIZ UDPゴシック";
        /// <summary>
        /// Each font size in this class is an int, so only whole-number sizes can be stored.
        /// </summary>
        public int FontSizePt { get; set; } = 16;
        public double LineHeight { get; set; } = 1.6;
        /// <summary>
        /// Stored as a whole-number percentage, for example 10 for ten percent.
        /// </summary>
        public int RoleAreaPercent { get; set; } = 10;
        public bool ShowActorName { get; set; } = false;
        public bool PrintNotes { get; set; } = true;

        // ト書きのフォント設定
        public string TogakiFont { get; set; } = "BIZ UDPゴシック";
        public int TogakiSize { get; set; } = 12;

        // シーン1のフォント設定
        public string Scene1Font { get; set; } = "BIZ UDPゴシック";
        public int Scene1Size { get; set; } = 18;

        // シーン2のフォント設定
        public string Scene2Font { get; set; } = "BIZ UDPゴシック";
        public int Scene2Size { get; set; } = 20;

        // 役者名表示のフォント設定
        public string ActorNameFont { get; set; } = "BIZ UDPゴシック";
        public int ActorNameSize { get; set; } = 9;
        /// <summary>
        /// Colors are kept as hex strings such as #555555, so they serialize as plain JSON text.
        /// </summary>
        public string ActorNameColor { get; set; } = "#555555";

        // 配役表（キャスト表）のフォント設定
        public string CastFont { get; set; } = "BIZ UDPゴシック";
        public int CastSize { get; set; } = 14;
        public double CastLineHeight { get; set; } = 1.5;

        // 余白とページ番号
        public int MarginTop { get; set; } = 10;
        public int MarginBottom { get; set; } = 10;
        public int MarginRight { get; set; } = 20;
        public int MarginLeft { get; set; } = 20;
        public int GutterWidth { get; set; } = 6;

        // ページ番号の表示・レイアウト制御
        public bool ShowPageNumbers { get; set; } = true;
        public int PageNumBottomMm { get; set; } = 10;

        // オートセーブ制御用
        public bool AutoSaveEnabled { get; set; } = true;

        // 1ページあたりの上限行数
        public int MaxRowsPerPage { get; set; } = 14;
    }

    public class Character
    {
        /// <summary>
        /// Block.CharacterId refers to this key. It has no default, so it stays null unless set,
        /// and a block can only resolve to a character whose Id is set.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public string ActorName { get; set; } = "";
    }

    public class Block
    {
        /// <summary>
        /// Each newly constructed Block gets a fresh GUID string. When a block is deserialized, a
        /// stored Id replaces it. Search results carry this Id so the host can jump to the block.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Type is a plain string. "dialogue" is the default, and the search window gives "togaki"
        /// its own label.
        /// </summary>
        public string Type { get; set; } = "dialogue";
        public string CharacterId { get; set; }
        /// <summary>
        /// When non-empty, this takes precedence over the linked character's name wherever the
        /// search window labels a block.
        /// </summary>
        public string CustomRole { get; set; }
        public string Text { get; set; } = "";

        // 配置コントロール
        public string Align { get; set; } = "top";

        public string Note { get; set; } = "";
        /// <summary>
        /// The color is a hex string, in the same format as ActorNameColor.
        /// </summary>
        public string NoteColor { get; set; } = "#FF0000";
        public int NoteSize { get; set; } = 10;
    }
}
