#region lib
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
#endregion

namespace SOLNOTEC.SDK.Extension
   {
   /// <summary>
   /// What the devices of an extension need of it: the host entity they stand under, its device
   /// and its console.
   /// </summary>
   public interface ICPLLCOwner
      {
      DriverEntity Entity { get; }
      SOLNOTECBaseDevice Device { get; }
      Action<string> onConsole { get; }
      }
   }
