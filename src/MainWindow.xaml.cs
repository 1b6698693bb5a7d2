using System.Collections.Generic;
using System.Windows;

namespace Scriptia
{
    public partial class MainWindow : Window
    {
        private ScriptData _data = new ScriptData();

        // 役の色の候補 (スクリプト編集画面の色欄)
        public List<string> PastelColors { get; } = new List<string>
        {
            "White", "MistyRose", "LightPink", "PeachPuff", "LemonChiffon", "Honeydew",
            "PaleGreen", "LightCyan", "PaleTurquoise", "LightBlue", "Lavender", "Thistle"
        };

        public MainWindow()
        {
            InitializeComponent();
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
    }
}
