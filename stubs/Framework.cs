// Stand-in for the Torritix client framework that hosts the plugins: not the real one.
// Only the types and members that src, the example and the other stand-ins use.

namespace Torritix.Client.Framework.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public bool AllowDynamicResolving { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type type) => Type = type;

        public Type Type { get; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.PluginConditions
{
    /// <summary>A plugin that tells others when its running condition changes.</summary>
    public interface IFrameworkPluginConditionNotification
    {
        event EventHandler PluginConditionChangeHandler;

        Task<PluginCondition> CurrentConditionAsync();
    }

    public abstract class PluginCondition
    {
    }

    public sealed class PluginErrorCondition : PluginCondition
    {
    }

    public sealed class PluginRunningCondition : PluginCondition
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that loads the plugins.</summary>
    public interface IAgent
    {
    }
}
