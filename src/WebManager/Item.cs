/*
 * Pairs an option's stored value with its display text; both stay settable after construction.
 */
namespace altaTec.WebManager
{
    /// <summary>
    /// 选项：值和显示文本
    /// </summary>
    public class Item
    {
        public Item(string value, string text)
        {
            Value = value;
            Text = text;
        }

        public string Value { get; set; }

        public string Text { get; set; }
    }
}
