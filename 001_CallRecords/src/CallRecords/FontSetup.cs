/*
 * Supplies PDFsharp with font data from the Windows fonts folder for a default family and two
 * named families, each in regular and bold; where that folder is absent (Linux), a sans-serif
 * font of the system stands in for every face. WindowsFontResolver looks up the file paths once when
 * it is constructed. ResolveTypeface maps a requested family and weight to a face name, and
 * GetFont returns that face's bytes. FontSetup.Initialize installs the resolver process-wide,
 * once, so it applies to fonts resolved after the call.
 */
using System.IO;
using PdfSharp.Fonts;

namespace CallRecords;

/// <summary>
/// PDF font resolver that loads regular and bold font files from the Windows fonts folder.
/// </summary>
public sealed class WindowsFontResolver : IFontResolver, IFontResolverMarker
{
    private static readonly string FontsFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), App.UiText.FontsFolderName());

    /// <summary>
    /// Maps each face name to its full file path, or to null when the file was absent at
    /// construction; keys compare ignoring case.
    /// </summary>
    private readonly Dictionary<string, string?> fontFiles;

    private const string SystemRegularFace = "SystemRegular";

    public WindowsFontResolver()
    {
        fontFiles = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            [App.UiText.DefaultRegularFace()] = FindFontFile(App.UiText.DefaultRegularFontFile()),
            [App.UiText.DefaultBoldFace()] = FindFontFile(App.UiText.DefaultBoldFontFile()),
            [App.UiText.FirstFamilyRegularFace()] = FindFontFile(App.UiText.FirstFamilyRegularFontFile()),
            [App.UiText.FirstFamilyBoldFace()] = FindFontFile(App.UiText.FirstFamilyBoldFontFile()),
            [App.UiText.SecondFamilyRegularFace()] = FindFontFile(App.UiText.SecondFamilyRegularFontFile()),
            [App.UiText.SecondFamilyBoldFace()] = FindFontFile(App.UiText.SecondFamilyBoldFontFile()),
            [SystemRegularFace] = FindSystemFontFile()
        };
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        string family = (familyName ?? App.UiText.EmptyText()).Trim();
        string faceName = GetFaceName(family, isBold);
        // The face file is checked again on each call. When it is present, the face is returned
        // without simulated bold, since a bold request already maps to the bold face. Italic is
        // simulated whenever it is requested.
        if (fontFiles.TryGetValue(faceName, out string? path) && !string.IsNullOrEmpty(path) && File.Exists(path))
        {
            return new FontResolverInfo(faceName, false, isItalic);
        }

        // Otherwise the first present regular face is used, trying the default, second and first
        // family in that order, with bold simulated when bold was requested. A null result means
        // none of these files exists.
        foreach (string fallbackFace in new[] { App.UiText.DefaultRegularFace(), App.UiText.SecondFamilyRegularFace(), App.UiText.FirstFamilyRegularFace(), SystemRegularFace })
        {
            if (fontFiles.TryGetValue(fallbackFace, out string? fallbackPath) && !string.IsNullOrEmpty(fallbackPath) && File.Exists(fallbackPath))
            {
                return new FontResolverInfo(fallbackFace, isBold, isItalic);
            }
        }

        return null;
    }

    public byte[]? GetFont(string faceName)
    {
        // Reads the whole file again on every call. Returns null for an unknown face or for a file
        // that is no longer present.
        if (faceName != null && fontFiles.TryGetValue(faceName, out string? path) && !string.IsNullOrEmpty(path)
            && File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        return null;
    }

    private static string GetFaceName(string family, bool isBold)
    {
        // Family names compare ignoring case; any other family maps to the default faces.
        if (family.Equals(App.UiText.FirstFamilyName(), StringComparison.OrdinalIgnoreCase))
        {
            return isBold ? App.UiText.FirstFamilyBoldFace() : App.UiText.FirstFamilyRegularFace();
        }

        if (family.Equals(App.UiText.SecondFamilyName(), StringComparison.OrdinalIgnoreCase))
        {
            return isBold ? App.UiText.SecondFamilyBoldFace() : App.UiText.SecondFamilyRegularFace();
        }

        return isBold ? App.UiText.DefaultBoldFace() : App.UiText.DefaultRegularFace();
    }

    /// <summary>The first Liberation Sans or DejaVu Sans file under the system's TrueType folder.</summary>
    private static string? FindSystemFontFile()
    {
        const string folder = "/usr/share/fonts/truetype";
        if (!Directory.Exists(folder))
        {
            return null;
        }

        return new[] { "LiberationSans-Regular.ttf", "DejaVuSans.ttf" }
            .Select(name => Directory.GetFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault())
            .FirstOrDefault(path => path != null);
    }

    private static string? FindFontFile(string fileName)
    {
        string path = Path.Combine(FontsFolder, fileName);
        if (!File.Exists(path))
        {
            return null;
        }

        return path;
    }
}

/// <summary>
/// Configures PDF font resolution once.
/// </summary>
public static class FontSetup
{
    private static bool initialized;

    public static void Initialize()
    {
        // The flag is set only after the resolver is in place, so a call that throws before that
        // point can be retried.
        if (initialized)
        {
            return;
        }

        try
        {
            // Any exception from this setting is ignored and setup goes on to the resolver.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }
        catch
        {
        }

        // A resolver already assigned elsewhere is kept and not replaced.
        if (GlobalFontSettings.FontResolver == null)
        {
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
        }

        initialized = true;
    }
}
