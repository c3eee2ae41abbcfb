// Does the Tags host's part, typing each line of standard input on the user32 stand-in's scanner.
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Brabevik.Tags;
using Brabevik.Tags.UsbKeyboardCodeScanners;
using Brabevik.Tags.UsbKeyboardCodeScanners.Devices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Path of the simulated scanner that stdin lines are typed on. FindDevice matches its
// VID_0483&PID_5750 part against the ids the project's channel names.
const string Scanner = @"\\?\HID#VID_0483&PID_5750#7&2a2f3c4&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}";
var services = new ServiceCollection().AddLogging(logging => logging.AddConsole());
new TagsProjectServiceBuilder(services).AddUsbKeyboardCodeScannerSupport();
using var provider = services.BuildServiceProvider();

var project = XElement.Load(args.Length > 0 ? args[0] : "example/project.xml");
var channelXml = project.Elements().Single(e => e.Name.LocalName == "Channel");
var schemas = new XmlSchemaSet();
foreach (var (namespaceUri, content) in provider.GetServices<ITagsProjectSchemaProvider>().SelectMany(p => p.GetSchemaContents()))
{
    schemas.Add(namespaceUri, XmlReader.Create(new StringReader(content)));
}
// With no handler, the first schema error throws XmlSchemaValidationException. Adding channelXml,
// which already has a parent, to the new document validates a copy.
new XDocument(channelXml).Validate(schemas, null);
var channel = provider.GetRequiredService<CompositeTagChannelFactory>().Create(TagChannelDescriptor.From(channelXml));
var tagXml = project.Element("Tag")!;
var descriptor = new TagDescriptor
{
    TagName = (string)tagXml.Attribute("Name")!,
    TagKind = (string?)tagXml.Attribute("Kind"),
    AccessMode = Enum.Parse<TagAccessMode>((string)tagXml.Attribute("AccessMode")!),
};
var tag = provider.GetRequiredService<TagsLoader>().Load(channel.Descriptor.Driver, descriptor, new TagGroup(), channel);
var reads = 0;
tag.TagRead += (t, value) => Console.WriteLine($"{t.TagName()} = {value} ({t.Timestamp:HH:mm:ss.fff}, read {++reads})");

// The ordinary keyboard attached first gets handle 1, so the scanner's keys come from handle 2 and
// must be told apart from it.
NativeMethods.AttachKeyboard(@"\\?\HID#VID_046D&PID_C31C&MI_00#7&1b3d5f7&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6bf6}");
NativeMethods.AttachKeyboard(Scanner);
await tag.ReadAsync(default);
var typing = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        NativeMethods.TypeOnKeyboard(Scanner, line);
    }
});
// Polls every 20 ms and ends after 10 idle polls in a row, about 200 ms, once stdin is closed and
// no read has raised a value.
for (var idle = 0; idle < 10; await Task.Delay(20))
{
    var before = reads;
    await tag.ReadAsync(default);
    idle = reads > before || !typing.IsCompleted ? 0 : idle + 1;
}
// Surfaces any exception from the typing task.
await typing;
