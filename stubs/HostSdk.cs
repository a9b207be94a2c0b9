// STAND-IN: the host program's driver SDK (namespaces Crestron.DeviceDrivers.*), which cannot be had
// here. It holds only the members the project calls, written from those calls, and lets the
// extension run: configuration definition and passes, the serial transport, the entity base.
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Events;

namespace Crestron.DeviceDrivers.SDK.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T data) { Data = data; }

        public T Data { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One configuration value.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }

        public override string ToString() { return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>Power state as the host shows it.</summary>
    public enum PowerState { Off, On }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>What the host sees of a driver: its id, the entities under it, and its events.</summary>
    public abstract class DriverEntity
    {
        protected DriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }

        /// <summary>Entities the host shows under this one, by controller id.</summary>
        public Dictionary<string, DriverEntity> Entities { get; } = new Dictionary<string, DriverEntity>();

        public event EventHandler DefinitionChanged;
        public event EventHandler PropertiesChanged;

        protected void RaiseDefinitionChangedEvent() { DefinitionChanged?.Invoke(this, EventArgs.Empty); }
        protected void RaisePropertiesChangedEvent() { PropertiesChanged?.Invoke(this, EventArgs.Empty); }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Help { get; set; }
        public bool Visible { get; set; } = true;
        public int? Minimum { get; set; }
        public int? Maximum { get; set; }
        public DriverEntityValue? Default { get; set; }
        public DriverEntityValue? Value { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
        public bool HasPropertiesUi { get; set; } = true;
    }

    public class DriverControllerCreationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public class DriverLogger
    {
        public bool DebugEnabled { get; set; }
    }

    public class DriverImplementationResources
    {
        public DriverLogger InitLogger { get; set; } = new DriverLogger();
        public DriverTransport Transport { get; set; }
    }

    /// <summary>Item id to error message, as a configuration pass answers.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { First, StepApplied, MetadataChanged }

        protected DataDrivenConfigurationController(DriverControllerCreationArgs args) { }

        /// <summary>The host's configuration pass; null or empty errors mean it was taken.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        readonly ApplyConfigurationItemValuesFunc func;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func) : base(args) { this.func = func; }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return func(action, stepId, values);
        }
    }

    /// <summary>
    /// The serial line the host gives a driver: what is sent goes to the device attached to the
    /// chosen channel, nothing before one is chosen; what the device answers comes back as
    /// DataReceived.
    /// </summary>
    public class DriverTransport
    {
        readonly Dictionary<string, Action<string>> devices = new Dictionary<string, Action<string>>();
        readonly object sync = new object();
        string channel;

        public event EventHandler<GenericEventArgs<string>> DataReceived;

        /// <summary>Attaches a device to a channel; it gets what is sent on that channel.</summary>
        public void Attach(string channelId, Action<string> device)
        {
            lock (sync) devices[channelId] = device;
        }

        public void SetChannelId(string channelId)
        {
            lock (sync) channel = channelId;
        }

        public void Send(string data)
        {
            Action<string> device;
            lock (sync) if (channel == null || !devices.TryGetValue(channel, out device)) return;
            device(data);
        }

        /// <summary>What the attached device answers.</summary>
        public void Receive(string data)
        {
            DataReceived?.Invoke(this, new GenericEventArgs<string>(data));
        }
    }
}
