#region lib
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.EntityModel;
#endregion

namespace SOLNOTEC.SDK.Extension
   {
   /// <summary>
   /// The prompts an extension shows the host, kept in the host's definition, and the values the
   /// host's configuration passes give them.
   /// </summary>
   public class CPLLCSDKExtensionDefinition
      {
      public const string cPolling = "pollingSeconds";

      public Action<string> onConsole;
      public DataDrivenConfigurationController ConfigurationController;

      public CPLLCSDKExtensionDefinition(DriverControllerCreationArgs args) { Args = args; }

      public DriverControllerCreationArgs Args { get; }

      public void addPolling(int def, int min, int max, bool visible, string label, string help)
         {
         Args.Definition.Items.Add(new ConfigurationItem() { Id = cPolling, Label = label, Help = help, Visible = visible, Minimum = min, Maximum = max, Default = new DriverEntityValue(def) });
         }

      public void addString(string id, string label, string help, string def)
         {
         Args.Definition.Items.Add(new ConfigurationItem() { Id = id, Label = label, Help = help, Default = new DriverEntityValue(def) });
         }

      /// <summary>
      /// Null when there is no such item or it has no value.
      /// </summary>
      public string getString(string id) { return find(id)?.Value?.ToString(); }

      /// <summary>
      /// The polling prompt's value, clamped to its range; 0 (no polling) without that prompt.
      /// </summary>
      public int getPollingSeconds()
         {
         var item = find(cPolling);
         if (item == null) return 0;
         int seconds;
         // A value that is no number counts as the default.
         if (!int.TryParse(item.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
            int.TryParse(item.Default?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds);
         return Math.Max(item.Minimum.Value, Math.Min(item.Maximum.Value, seconds));
         }

      /// <summary>
      /// Takes a pass's values into their items; tells for each item given whether it changed.
      /// </summary>
      public Dictionary<string, CPLLCSDKAttribute> take(IDictionary<string, DriverEntityValue?> values)
         {
         var attributes = new Dictionary<string, CPLLCSDKAttribute>();
         if (values == null) return attributes;
         foreach (var pair in values)
            {
            var item = find(pair.Key);
            if (item == null) continue;
            bool changed = item.Value?.ToString() != pair.Value?.ToString();
            item.Value = pair.Value;
            attributes[pair.Key] = new CPLLCSDKAttribute(changed);
            if (changed) onConsole?.Invoke(string.Format("CPLLCSDKExtensionDefinition.take {0} changed", pair.Key));
            }
         return attributes;
         }

      ConfigurationItem find(string id) { return Args.Definition.Items.Find(i => i.Id == id); }
      }
   }
