// Stand-in for TextMeshPro (TMPro): text and input-field components holding plain strings,
// with no font rendering.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = string.Empty;
        public float fontSize = 16f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public enum ContentType { Standard, Password }

        public string text = string.Empty;
        public ContentType contentType = ContentType.Standard;
    }
}
