// Stand-in for TextMesh Pro (TMPro): a UI text that keeps the string it shows. Nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
