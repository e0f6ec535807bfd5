// Stand-in for TextMeshPro (TMPro): a text component.
using UnityEngine;

namespace TMPro;

public class TMP_Text : MonoBehaviour
{
    public string text { get; set; }
}
