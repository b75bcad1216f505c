/*
 * Text and font lookups of the larger program's settings, as TimelineControl asks for them. A key
 * is a phrase with a leading marker ('@' or '#') and underscores for spaces.
 */
namespace CdrAnalyzer.Infrastructure.Settings
{
    public static class AppText
    {
        public static string Get(string key) => key.TrimStart('@', '#').Replace('_', ' ');

        public static string MainFont() => SystemFonts.DefaultFont.FontFamily.Name;
    }
}
