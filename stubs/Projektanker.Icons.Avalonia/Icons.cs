// Stand-in for the icon library. No icon font is to be had here, so an icon is a blank
// placeholder of its font size: missing art is a blank placeholder.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia
{
    public sealed class IconProvider
    {
        public static IconProvider Current { get; } = new();

        /// <summary>With no font to draw from there is nothing to look an icon up in.</summary>
        public IconProvider Register<T>() where T : new() => this;
    }

    /// <summary>An icon by name, such as "fa-solid fa-gear", drawn as a blank square of its font size.</summary>
    public class Icon : TemplatedControl
    {
        public static readonly StyledProperty<string?> ValueProperty =
            AvaloniaProperty.Register<Icon, string?>(nameof(Value));

        public string? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);
    }
}

namespace Projektanker.Icons.Avalonia.FontAwesome
{
    public sealed class FontAwesomeIconProvider
    {
    }
}
