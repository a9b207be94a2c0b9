/*
 * Holds the ids of common configuration items, with helpers that fill in defaults and record
 * per-item errors. Each invalid helper writes a fixed message into the error dictionary under its
 * item's id and echoes it to the definition's console. A configuration pass can then return those
 * entries as the errors of its items.
 */
#region lib
using System.Collections.Generic;
using System.Diagnostics;
using Crestron.DeviceDrivers.SDK;
#endregion

namespace SOLNOTEC.SDK.Extension
   {
   /// <summary>
   /// Helpers for the host's configuration: defaults and the error of each kind of bad item.
   /// </summary>
   public static class CPLLCIO
      {
      /// <summary>
      /// Item ids; the error helpers use them as keys in the error dictionary.
      /// </summary>
      public const string cIPAddress = "ipAddress";
      public const string cUsername = "username";
      public const string cPassword = "password";
      public const string cToken = "token";
      public const string cURL = "url";

      /// <summary>
      /// True only while a debugger is attached to the process.
      /// </summary>
      public static bool isTesting() { return Debugger.IsAttached; }

      /// <summary>
      /// Gives each item without a value its default.
      /// </summary>
      public static void fillIn(IList<ConfigurationItem> items)
         {
         // Only null values are replaced; an empty string counts as a value and stays.
         foreach (var item in items) if (item.Value == null) item.Value = item.Default;
         }

      public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition nd) { report(eDict, nd, cIPAddress, "The IP address is not valid."); }
      public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition nd)
         {
         report(eDict, nd, cUsername, "The user name or password is wrong.");
         // Both items get the same message, so a pass returns two errors, one per field, as the
         // tests check.
         report(eDict, nd, cPassword, "The user name or password is wrong.");
         }
      public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition nd) { report(eDict, nd, cToken, "The token is wrong."); }
      public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition nd) { report(eDict, nd, cURL, "The URL is wrong."); }

      static void report(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition nd, string id, string message)
         {
         // Overwrites any earlier message for the same item; a null definition only skips the
         // console echo.
         eDict[id] = message;
         nd?.onConsole?.Invoke(id + ": " + message);
         }
      }
   }
