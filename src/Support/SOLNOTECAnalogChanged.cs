namespace SOLNOTEC.Support
   {
   /// <summary>
   /// Reports the new value of a SOLNOTECAnalog.
   /// </summary>
   public delegate void SOLNOTECAnalogChanged(ushort value);
   }
