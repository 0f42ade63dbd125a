/*
 * Implements a XAML markup extension that returns a one-way binding to the
 * LocalizedStrings.Current indexer with Key, so the displayed text follows the source's change
 * notifications.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace SimOs.Core.Localization;

[MarkupExtensionReturnType(typeof(object))]
public sealed class StrExtension : MarkupExtension
{
  [ConstructorArgument("key")]
  public string Key { get; set; } = string.Empty;

  public StrExtension()
  {
  }

  public StrExtension(string key) => Key = key;

  public override object ProvideValue(IServiceProvider serviceProvider)
  {
    Binding binding = new("[" + Key + "]")
    {
      Source = LocalizedStrings.Current,
      Mode = BindingMode.OneWay,
    };

    // Without a service provider the raw Binding object is returned instead of being evaluated.
    return serviceProvider == null ? binding : binding.ProvideValue(serviceProvider);
  }
}
