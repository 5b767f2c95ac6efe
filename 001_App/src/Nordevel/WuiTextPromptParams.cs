namespace Nordevel
{
    /// <summary>
    /// The texts of a prompt for one line of text.
    /// </summary>
    public class WuiTextPromptParams
    {
        public string title;
        public string detail;
        public string btnOK;
    }
}
