// Stand-in for TextMesh Pro's text components (namespace TMPro): they hold their text; nothing is rendered.
namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
