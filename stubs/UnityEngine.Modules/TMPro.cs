// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI): they hold their text; nothing is drawn.
namespace TMPro
{
    public class TMP_Text : UnityEngine.EventSystems.UIBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
