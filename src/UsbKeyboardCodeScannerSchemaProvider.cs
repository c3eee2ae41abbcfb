/*
 * Supplies the scanner XML schema by reading an embedded resource of the executing assembly as
 * text and yielding it once under a namespace key. Being an iterator, it does the resource lookup,
 * and throws any missing-resource exception, only when enumerated.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;

public sealed class UsbKeyboardCodeScannerSchemaProvider : ITagsProjectSchemaProvider
{
    public IEnumerable<(string NamespaceUri, string Content)> GetSchemaContents()
    {
        using var schemaStream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Brabevik.Tags.UsbKeyboardCodeScanners.Schemas.UsbKeyboardCodeScanners.xsd");
        // A null stream means no embedded resource has exactly this name.
        if (schemaStream is null)
        {
            throw new FileNotFoundException("UsbKeyboardCodeScanners.xsd not Embedded");
        }
        using var reader = new StreamReader(schemaStream);
        var content = reader.ReadToEnd();
        yield return ("UsbKeyboardCodeScanners", content);
    }
}
