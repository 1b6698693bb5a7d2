/*
 * Checks that a script survives a write and read through ScriptData.JsonOptions, and that a sparse
 * file keeps the class defaults for every key it leaves out. The first test writes to a temporary
 * file and compares fields plus a second serialisation; the second reads a hand-written JSON
 * string.
 */
using System.IO;
using System.Text.Json;
using Scriptia;
using Xunit;

namespace Scriptia.Tests
{
    public class ScriptFileTests
    {
        [Fact]
        public void ScriptWrittenAndReadBackKeepsBlocksRolesAndLayout()
        {
            var data = new ScriptData { CoverText = "夏の夜の夢", ShowCoverPage = true };
            data.Characters.Add(new Character { Id = "c1", Name = "オーベロン", Color = "#E0D0FF", ActorName = "田中" });
            // Mixes a stage direction with notes and a centred dialogue block holding a line
            // break, so unusual fields are covered.
            data.Blocks.Add(new Block { Id = "b1", Type = "togaki", Text = "森の中", Note = "照明", NoteSize = 12 });
            data.Blocks.Add(new Block { Id = "b2", CharacterId = "c1", Text = "月夜に\n会うとは", Align = "center" });
            data.Meta.PaperSize = "A3";
            data.Meta.Layout.FontSizePt = 20;
            // Non-default values, so a reader that fell back to the defaults would fail the
            // comparison.
            data.Meta.Layout.AutoSaveEnabled = false;
            data.Meta.WindowLeft = 40;
            data.Meta.CustomColors = new[] { 0xFFD0E0 };
            string written = JsonSerializer.Serialize(data, ScriptData.JsonOptions);
            string path = Path.GetTempFileName();
            File.WriteAllText(path, written);

            ScriptData read = JsonSerializer.Deserialize<ScriptData>(File.ReadAllText(path), ScriptData.JsonOptions);
            File.Delete(path);

            Assert.Equal("オーベロン", read.Characters[0].Name);
            Assert.Equal("c1", read.Blocks[1].CharacterId);
            Assert.Equal("月夜に\n会うとは", read.Blocks[1].Text);
            Assert.Equal(20, read.Meta.Layout.FontSizePt);
            // Identical re-serialisation shows nothing was lost or changed, including the values
            // left null such as WindowTop.
            Assert.Equal(written, JsonSerializer.Serialize(read, ScriptData.JsonOptions));
        }

        [Fact]
        public void MissingKeysKeepTheDefaults()
        {
            // The keys mix casings, e.g. "Meta" and "layout"; the test expects both to be read.
            string file = "{\"Meta\":{\"PaperSize\":\"A4\",\"layout\":{\"fontSizePt\":18}},\"blocks\":[{\"id\":\"b1\",\"text\":\"森へ\"}]}";

            ScriptData read = JsonSerializer.Deserialize<ScriptData>(file, ScriptData.JsonOptions);

            Assert.Equal("A4", read.Meta.PaperSize);
            Assert.Equal(18, read.Meta.Layout.FontSizePt);
            // The values below come from the property initialisers of the classes, since the file
            // omits these keys.
            Assert.Equal("新規台本", read.Meta.Title);
            Assert.Equal(1.6, read.Meta.Layout.LineHeight);
            Assert.True(read.Meta.Layout.AutoSaveEnabled);
            Assert.Equal(0.78, read.Meta.ZoomFactor);
            Assert.Equal(1024, read.Meta.WindowWidth);
            Assert.Null(read.Meta.WindowLeft);
            Assert.Null(read.Meta.CustomColors);
            Assert.Empty(read.Characters);
            Assert.Equal("", read.CoverText);
            Assert.Equal("dialogue", read.Blocks[0].Type);
            Assert.Equal("top", read.Blocks[0].Align);
            Assert.Equal("#FF0000", read.Blocks[0].NoteColor);
        }
    }
}
