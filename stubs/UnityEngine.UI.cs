// Stand-in for Unity's UI module (UnityEngine.UI): the components the mod builds its overlays from.
// They only hold what is set on them; the host program reads it back to print the screen.
using UnityEngine;

namespace UnityEngine.UI;

public class Graphic : Component
{
    public Color color { get; set; } = Color.white;
}

public class Image : Graphic
{
    public Sprite sprite { get; set; }
}

public class Text : Graphic
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
}
