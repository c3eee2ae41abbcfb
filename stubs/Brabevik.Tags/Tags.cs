// Stand-in for the Tags host (the maker's own): what the driver uses, and the parts that join it.
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.Tags;

public interface ITagsProjectSchemaProvider
{
    IEnumerable<(string NamespaceUri, string Content)> GetSchemaContents();
}

public interface ITagChannelFactory
{
    IReadOnlyList<string> GetAvailableDrivers();
    ITagChannel Create(TagChannelDescriptor descriptor);
}

public interface ITagChannel
{
    TagChannelDescriptor Descriptor { get; }
}

public interface ITag
{
    TagDescriptor Descriptor { get; }
    object? Value { get; }
    DateTime Timestamp { get; }
    event Action<ITag, object?>? TagRead;
    Task ReadAsync(CancellationToken ct);
    Task WriteAsync(CancellationToken ct);
}

public enum TagAccessMode
{
    RO,
    WO,
    RW,
}

// A project's channel element: Name and Driver attributes, and its setting elements by name in Extras.
public class TagChannelDescriptor
{
    public string Name { get; set; } = "";
    public string Driver { get; set; } = "";
    public Dictionary<string, XElement> Extras { get; set; } = new();

    public static TagChannelDescriptor From(XElement xml) => new()
    {
        Name = (string)xml.Attribute("Name")!,
        Driver = (string)xml.Attribute("Driver")!,
        Extras = xml.Elements().ToDictionary(e => e.Name.LocalName),
    };

    public virtual XElement ToXElement() => new("Channel", new XAttribute("Name", Name), new XAttribute("Driver", Driver), Extras.Values);
}

public class TagDescriptor
{
    public string TagName { get; set; } = "";
    public string? TagKind { get; set; }
    public TagAccessMode? AccessMode { get; set; }
}

public class TagGroup
{
    public TagAccessMode? AccessMode { get; set; }
    public TagGroup? Parent { get; set; }

    public TagAccessMode SearchAccessMode() => AccessMode ?? Parent?.SearchAccessMode() ?? TagAccessMode.RW;
}

public record TagContainer(TagGroup Group)
{
    public static TagContainer From(TagGroup group) => new(group);
}

public abstract class Tag<TValue, TChannel>(TagDescriptor descriptor, TChannel channel, TagContainer container) : ITag
    where TChannel : ITagChannel
{
    protected TChannel _bubbleChannel = channel;
    protected TValue? _value;

    public TagDescriptor Descriptor => descriptor;
    public TagContainer Container => container;
    public object? Value => _value;
    public DateTime Timestamp { get; protected set; }

    public event Action<ITag, object?>? TagRead;

    public abstract Task ReadAsync(CancellationToken ct);
    public abstract Task WriteAsync(CancellationToken ct);

    protected void NotifyTagRead(TValue value) => TagRead?.Invoke(this, value);
}

public abstract class TagBuilderBase
{
    public TagDescriptor TagDescriptor { get; private set; } = new();
    public TagGroup? Parent { get; private set; }
    public string Name => TagDescriptor.TagName;

    internal ITag Build(TagDescriptor descriptor, TagGroup parent, ITagChannel channel)
    {
        (TagDescriptor, Parent) = (descriptor, parent);
        return Fallback(channel);
    }

    protected abstract ITag Fallback(ITagChannel channel);
}

public static class TagsExtensions
{
    public static void SetOrAddChild(this XElement xml, string name, object value)
    {
        var child = xml.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        if (child is null)
        {
            xml.Add(child = new XElement(name));
        }
        child.SetValue(value);
    }

    public static string ChannelName(this ITagChannel channel) => channel.Descriptor.Name;

    public static string TagName(this ITag tag) => tag.Descriptor.TagName;
}

// Resolving the composite channel factory or the tags loader runs the callbacks configured for it.
public class TagsProjectServiceBuilder
{
    public TagsProjectServiceBuilder(IServiceCollection services)
    {
        Services = services;
        services.AddSingleton(sp => Configure(sp, new CompositeTagChannelFactory()));
        services.AddSingleton(sp => Configure(sp, new TagsLoader()));
    }

    public IServiceCollection Services { get; }

    public void ConfigChannelsFactory(Action<IServiceProvider, CompositeTagChannelFactory> configure) => Services.AddSingleton(configure);

    public void ConfigTagsLoader(Action<IServiceProvider, TagsLoader> configure) => Services.AddSingleton(configure);

    private static T Configure<T>(IServiceProvider sp, T target)
    {
        foreach (var configure in sp.GetServices<Action<IServiceProvider, T>>())
        {
            configure(sp, target);
        }
        return target;
    }
}

public class CompositeTagChannelFactory
{
    private readonly List<ITagChannelFactory> _factories = new();

    public void AddFactory(ITagChannelFactory factory) => _factories.Add(factory);

    public ITagChannel Create(TagChannelDescriptor descriptor) => _factories.First(f => f.GetAvailableDrivers().Contains(descriptor.Driver)).Create(descriptor);
}

public class TagsLoader
{
    private readonly Dictionary<string, Func<TagBuilderBase>> _builders = new();

    public void AddDirectTagBuilder<TBuilder>(string driver) where TBuilder : TagBuilderBase, new() => _builders[driver] = () => new TBuilder();

    public ITag Load(string driver, TagDescriptor descriptor, TagGroup parent, ITagChannel? channel) => _builders[driver]().Build(descriptor, parent, channel!);
}
