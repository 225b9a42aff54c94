// Stand-in for QuestPDF.Helpers: page sizes and the named colours the callers use (own hex values).
namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height);

/// <summary>
/// Holds only A4; QuestPDF's PageSizes also has other sizes, such as A3 and Letter.
/// </summary>
public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

public static class Colors
{
    public static class Grey
    {
        public const string Lighten5 = "#F7F7F7";
        public const string Lighten3 = "#E2E2E2";
        public const string Lighten2 = "#D0D0D0";
        public const string Darken1 = "#7A7A7A";
        public const string Darken2 = "#626262";
        public const string Darken3 = "#474747";
        public const string Darken4 = "#262626";
    }

    public static class Blue
    {
        public const string Lighten5 = "#E8F1FC";
        public const string Darken3 = "#1660B8";
        public const string Darken4 = "#0E4392";
    }

    public static class Indigo
    {
        public const string Lighten5 = "#ECEEF8";
    }
}
