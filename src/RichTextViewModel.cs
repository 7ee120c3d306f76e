/*
 * Text pair shown in a rich text box; Message starts out as a pending-result notice.
 */
namespace IE11Retire.Core
{
    /// <summary>
    /// RichTextBox に表示するテキスト
    /// </summary>
    public class RichTextViewModel
    {
        public string Result { get; set; } = string.Empty;
        public string Message { get; set; } = "結果取得中…(自動で再実行する場合があります)";
    }
}
