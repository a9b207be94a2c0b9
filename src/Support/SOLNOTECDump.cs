#region lib
using System.Text;
#endregion

namespace SOLNOTEC.Support
   {
   public static class SOLNOTECDump
      {
      public static string Hex(string lead, string data) { return Hex(lead, SOLNOTECCopy.StringToBytes(data)); }
      public static string Hex(string lead, byte[] data)
         {
         if (lead == null) lead = string.Empty;
         if (data == null || data.Length == 0) return lead;

         // Every 20th byte is preceded by "\x" instead of a space. Each byte is two hex digits, so
         // 0x0A appears as "0A".
         const int bytesPerLine = 20;
         int n = (data.Length + bytesPerLine - 1) / bytesPerLine;
         // This allows 3 chars per byte plus 2 per group. For example, 45 bytes gives n = 3.
         StringBuilder sb = new StringBuilder(lead.Length + data.Length * 3 + n * 2); // worst case space estimate
         sb.Append(lead);
         for (int i = 0; i < data.Length; i++)
            {
            if (i > 0) if (i % bytesPerLine == 0) sb.Append("\\x"); else sb.Append(' ');
            sb.Append(data[i].ToString("X2"));
            }
         return sb.ToString();
         }
      }
   }
