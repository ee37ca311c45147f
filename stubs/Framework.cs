// Stand-in for the diagnostics host's plug-in framework: the agent that the host hands to a plug-in
// and the attribute by which the host finds a plug-in class.
using System;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The host's agent, handed to each plug-in that it creates.</summary>
    public interface IAgent
    {
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>Marks the class that the host loads as a plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        /// <summary>Names the plug-in by its id and display name.</summary>
        public PluginAttribute(string id, string name)
        {
        }

        /// <summary>The plug-in's version.</summary>
        public string Version { get; set; }

        /// <summary>What the plug-in does.</summary>
        public string Description { get; set; }
    }
}
