/*
 * Plugs the scanner driver into a tags project's service builder. It registers the schema provider
 * as a singleton and the channel factory as a singleton keyed by the driver name. It then adds
 * that factory to the composite channel factory and adds a direct tag builder under the same name.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;

public static class TagsProject_Extensions
{
    public static TagsProjectServiceBuilder AddUsbKeyboardCodeScannerSupport(this TagsProjectServiceBuilder builder)
    {
        builder.Services.AddSingleton<ITagsProjectSchemaProvider, UsbKeyboardCodeScannerSchemaProvider>();
        builder.Services.AddKeyedSingleton<ITagChannelFactory, UsbKeyboardCodeScannerChannelFactory>("UsbKeyboardCodeScanner");
        builder.ConfigChannelsFactory((sp, composite) =>
        {
            // The key here must match the one used in AddKeyedSingleton above, or resolution
            // throws.
            var factory = sp.GetRequiredKeyedService<ITagChannelFactory>("UsbKeyboardCodeScanner");
            composite.AddFactory(factory);
        });
        builder.ConfigTagsLoader((sp, composite) =>
        {
            composite.AddDirectTagBuilder<UsbKeyboardCodeScannerTagBuilder>("UsbKeyboardCodeScanner");
        });
        return builder;
    }
}
