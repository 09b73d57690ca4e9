/*
 * A XAML markup extension, declared to return a string, which hands its Text to L.T and returns
 * that result.
 */
using System.Windows.Markup;

namespace EvsaZo.Localization;

[MarkupExtensionReturnType(typeof(string))]
public class TExtension : MarkupExtension
{
    /// <summary>
    /// Links the constructor's "text" parameter to this property, so XAML can write it back as a
    /// positional argument.
    /// </summary>
    [ConstructorArgument("text")]
    public string Text { get; set; } = "";

    public TExtension() { }

    public TExtension(string text)
    {
        Text = text;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return L.T(Text);
    }
}
