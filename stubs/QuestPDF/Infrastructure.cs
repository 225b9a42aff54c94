// Stand-in for QuestPDF: settings, units, sizes and the text style that the callers use.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    public enum Unit { Point }

    public readonly record struct Size(float Width, float Height);

    /// <summary>A slot that takes one element; every fluent call on it adds that element.</summary>
    public interface IContainer { }

    public interface ITableCellContainer : IContainer { }

    public interface IDocument { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    /// <summary>Unset values come from the enclosing style; a call returns a changed copy.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal float? Height { get; init; }
        internal float? Letter { get; init; }
        internal float? Word { get; init; }
        internal bool? Bold { get; init; }
        internal bool? Italic { get; init; }
        internal bool? Underlined { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontColor(string value) => this with { Color = value };
        public TextStyle FontFamily(string value) => this with { Family = value };
        public TextStyle LineHeight(float value) => this with { Height = value };
        public TextStyle LetterSpacing(float value) => this with { Letter = value };
        public TextStyle WordSpacing(float value) => this with { Word = value };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, Height = Height ?? parent.Height, Letter = Letter ?? parent.Letter,
            Word = Word ?? parent.Word, Bold = Bold ?? parent.Bold, Italic = Italic ?? parent.Italic,
            Underlined = Underlined ?? parent.Underlined, Color = Color ?? parent.Color, Family = Family ?? parent.Family
        };
    }
}
