/*
 * Plain property bag without change notification, pairing a Character (Original) with display
 * values and a count.
 */
namespace Scriptia
{
    /// <summary>
    /// スクリプト編集画面の役一覧の1行 (台詞の回数つき)
    /// </summary>
    public class SimpleDisplayCharacter
    {
        public Character Original { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public int Count { get; set; }
        public string ActorName { get; set; }
    }
}
