// The start: does the host's part and no more. It attaches the panel stand-in to a channel, builds
// the args and resources (host debug on, so the log shows), creates the Extension the way the host
// loads it, hands it a configuration pass if it offers a controller, lets it run, disposes it.
// Usage: dotnet run --project examples/Host -- [channel id] [seconds]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.Support;
using Stubs;

string channel = args.Length > 0 ? args[0] : "1";
int seconds = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 3;

var transport = new DriverTransport();
var panel = new SharpPanel(transport.Receive);
transport.Attach(channel, panel.Input);

var creation = new DriverControllerCreationArgs();
var resources = new DriverImplementationResources() { Transport = transport };
resources.InitLogger.DebugEnabled = true;

Console.WriteLine("host: creating the extension");
var driver = new SOLNOTEC.SDK.Sharp.Aquos.Extension(creation, resources);
Console.WriteLine("host: {0} prompt(s) defined", creation.Definition.Items.Count);

if (driver.ConfigurationController != null)
{
    var values = new Dictionary<string, DriverEntityValue?>() { { SOLNOTECKey.Decode(-1878598881), new DriverEntityValue(channel) } };
    var errors = driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.First, null, values);
    Console.WriteLine("host: configuration pass gave {0} error(s)", errors?.Count ?? 0);
}
else
{
    Console.WriteLine("host: the extension offers no configuration controller");
}

Thread.Sleep(seconds * 1000);
Console.WriteLine("host: panel power {0}, volume {1}, input {2}", panel.power, panel.volume, panel.input);
driver.Dispose();
Console.WriteLine("host: disposed");
