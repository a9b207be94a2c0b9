/*
 * Converts between strings and byte arrays one byte per char, and expands \xHH escapes into single
 * characters.
 */
#region lib
using System.Text;
#endregion

namespace SOLNOTEC.Support
   {
   public static class SOLNOTECCopy
      {
      /// <summary>
      /// Each byte becomes the char with the same code from 0 to 255. A null array gives an empty
      /// string.
      /// </summary>
      public static string BytesToString(byte[] data)
         {
         if (data == null) return string.Empty;
         char[] c = new char[data.Length];
         for (int i = 0; i < data.Length; i++) c[i] = (char)data[i];
         return new string(c);
         }
      public static byte[] StringToBytes(string data)
         {
         if (data == null) return new byte[0];
         byte[] b = new byte[data.Length];
         for (int i = 0; i < data.Length; i++) b[i] = (byte)data[i];
         return b;
         }
      /// <summary>
      /// For example, "a\x0Db" becomes 'a', a carriage return, then 'b'. A backslash not followed
      /// by x and two hex digits, such as "\xZZ" or a short "\x4" at the end, is copied as it
      /// stands.
      /// </summary>
      public static string ToBinaryString(string input)
          {
          if (string.IsNullOrEmpty(input)) return string.Empty;
          StringBuilder sb = new StringBuilder(input.Length);
          for (int i = 0; i < input.Length; i++)
              {
              if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                  {
                  int h = hex_to_int(input[i + 2]);
                  int l = hex_to_int(input[i + 3]);
                  if (h >= 0 && l >= 0)
                      {
                      sb.Append((char)((h << 4) | l));
                      i += 3;
                      continue;
                      }
                  }
              sb.Append(input[i]);
              }
          return sb.ToString();
          }
      /// <summary>
      /// Returns -1 for any char that is not a hex digit, which makes ToBinaryString keep the
      /// escape text literally.
      /// </summary>
      static int hex_to_int(char c)
          {
          if (c >= '0' && c <= '9') return c - '0';
          if (c >= 'a' && c <= 'f') return c - 'a' + 10;
          if (c >= 'A' && c <= 'F') return c - 'A' + 10;
          return -1;
          }
      }
   }
