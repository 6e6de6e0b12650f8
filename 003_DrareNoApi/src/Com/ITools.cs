/*
 * Declares a COM-visible interface whose two methods take text and a seed as UTF-16 strings and
 * return a string through an out parameter.
 */
using System.Runtime.InteropServices;

namespace DrareNo.Api.Com {
  [ComVisible(true)]
  [Guid("e028b116-ea10-4c38-ac1c-383fe89b69f6")]
  public interface ITools {
    void Encrypt ([MarshalAs (UnmanagedType.LPWStr)] string text, [MarshalAs (UnmanagedType.LPWStr)] string seed,
                  [MarshalAs (UnmanagedType.LPWStr)] out string value);
    void Decrypt ([MarshalAs (UnmanagedType.LPWStr)] string text, [MarshalAs (UnmanagedType.LPWStr)] string seed,
                  [MarshalAs (UnmanagedType.LPWStr)] out string value);
  }
}
