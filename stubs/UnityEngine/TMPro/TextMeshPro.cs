// Stand-in for TextMeshPro's text component (TMPro.TextMeshPro): it holds the string shown.
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
