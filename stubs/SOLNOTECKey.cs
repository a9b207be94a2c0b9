// STAND-IN: the hidden-string decoder. By the project's rule it decodes nothing: each key comes back
// as its own number, as invariant text ("-1878560870"), distinct per key, with no hidden text and no
// format items.
using System.Globalization;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECKey
    {
        public static string Decode(int key)
        {
            return key.ToString(CultureInfo.InvariantCulture);
        }
    }
}
