// Stand-in for TextMeshPro's UI text (Il2CppTMPro): holds its text and font size, draws nothing.
using UnityEngine;

namespace Il2CppTMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = string.Empty;
        public float fontSize = 36f;

        /// <summary>The size the text needs on one line, each character half the font size wide.</summary>
        public Vector2 GetPreferredValues(string text) =>
            new Vector2((text ?? string.Empty).Length * fontSize * 0.5f, fontSize);
    }
}
