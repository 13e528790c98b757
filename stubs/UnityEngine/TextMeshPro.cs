// Stand-in for TextMeshPro's TextMeshProUGUI (TMPro): a behaviour that holds its text and colour.
using UnityEngine;

namespace TMPro;

public class TextMeshProUGUI : Behaviour
{
    public string text { get; set; } = string.Empty;
    public Color color { get; set; } = Color.white;
}
