// Stand-in for ProceduralImage (a rounded-corner Image). The app names it with only
// UnityEngine.UI in scope, so it lives there; it is a plain Image (sprite, color) and draws nothing.
namespace UnityEngine.UI
{
    public class ProceduralImage : Image
    {
    }
}
