// Stand-in for the TextMeshPro members the uGUI mod window sets on top of TMPro.cs: a text's wrapping mode and an
// input field's Escape behaviour (whether Escape puts the text from before the edit back; TMPro.cs reads it).
namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public abstract partial class TMP_Text
    {
        public TextWrappingModes textWrappingMode
        {
            get => enableWordWrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            set => enableWordWrapping = value == TextWrappingModes.Normal || value == TextWrappingModes.PreserveWhitespace;
        }
    }

    public partial class TMP_InputField
    {
        public bool restoreOriginalTextOnEscape { get; set; } = true;
    }
}
