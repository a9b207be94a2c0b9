/*
 * Plain data for a media device that routes sources to sinks. Nodes and connectors describe its
 * inputs and outputs, availableRoutes lists what each sink may take, and activeRoutes holds what
 * each sink has now. onRoute receives route requests keyed by sink, in the same shape as
 * activeRoutes.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECMediaDeviceContentAttribute
    {
        Video,
        Audio
    }

    public enum SOLNOTECMediaDeviceConnectorType
    {
        Generic
    }

    /// <summary>A source or sink of a media device.</summary>
    public class SOLNOTECMediaDeviceNode
    {
        public string Entity { get; set; }
        public string Name { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
        public string SubContainerId { get; set; }
    }

    /// <summary>The physical connector behind a node.</summary>
    public class SOLNOTECMediaDeviceConnector
    {
        public string Name { get; set; }
        public string Node { get; set; }
        public string Group { get; set; }
        public string SlotLabel { get; set; }
        public SOLNOTECMediaDeviceConnectorType Type { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
    }

    /// <summary>The sources a sink can take.</summary>
    public class SOLNOTECMediaDeviceAvailableRoute
    {
        public List<string> VideoSources { get; set; }
        public List<string> AudioSources { get; set; }
    }

    /// <summary>The sources a sink has.</summary>
    public class SOLNOTECMediaDeviceActiveRoute
    {
        /// <summary>
        /// A sink that carries only one kind of content leaves the other empty, as the audio-only
        /// sink in the tests does with Video; the display entity then falls back from an empty
        /// Video to Audio.
        /// </summary>
        public string Video { get; set; }
        public string Audio { get; set; }
    }

    /// <summary>Nodes, connectors and routes, each keyed by id, and the route handler.</summary>
    public class SOLNOTECMediaDevice
    {
        public Dictionary<string, SOLNOTECMediaDeviceNode> nodes { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceConnector> connectors { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceAvailableRoute> availableRoutes { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceActiveRoute> activeRoutes { get; set; }
        public bool hasNodeSubContainers { get; set; }

        /// <summary>
        /// Gets only the sinks to change, each with its wanted sources; the display entity sends
        /// one entry with the same source for video and audio.
        /// </summary>
        public Action<Dictionary<string, SOLNOTECMediaDeviceActiveRoute>> onRoute;
    }
}
