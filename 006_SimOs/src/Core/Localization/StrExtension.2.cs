/*
 * Markup extension that binds one-way to the indexer of LocalizedStrings.Current with the given
 * key, so text follows that source's updates.
 */
using System.Windows;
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

	public StrExtension(string key)
	{
		Key = key;
	}

	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		Binding binding = new Binding("[" + Key + "]")
		{
			Source = LocalizedStrings.Current,
			Mode = BindingMode.OneWay
		};
		// Without a service provider, the unevaluated Binding object itself is returned.
		if (serviceProvider != null)
		{
			return binding.ProvideValue(serviceProvider);
		}
		return binding;
	}
}
