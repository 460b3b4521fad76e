// Stand-in for TextMesh Pro (TMPro): only the input validator base class that the app's own
// validators (src/TMPro) derive from. Validate returns the char to insert (0 = refuse) and
// may rewrite the text and the caret position.
using System;

namespace TMPro
{
    [Serializable]
    public abstract class TMP_InputValidator : UnityEngine.Object
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
