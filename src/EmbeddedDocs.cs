/*
 * Loads two Markdown documents embedded as manifest resources in the executing assembly and
 * returns them as strings. Each is read as UTF-8 on first request and cached for later calls, and
 * a missing resource throws InvalidOperationException.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

public static class EmbeddedDocs
{
    private const string ConventionsResourceName = "sds2_mcp.docs.Conventions.md";
    private const string InstructionsResourceName = "sds2_mcp.docs.UsageInstructions.md";

    /// <summary>
    /// Lazy defers the resource read until the first GetConventionsMarkdown call, and its default
    /// thread-safe mode runs the factory once even if threads race.
    /// </summary>
    private static readonly Lazy<string> Conventions = new(() =>
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ConventionsResourceName) ??
                              throw new InvalidOperationException("Conventions embedded resource not found.");
        // The stream is decoded as UTF-8 and read whole, so the cached value is the complete
        // document text.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    });
    
    private static readonly Lazy<string> UsageInstructions = new(() =>
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(InstructionsResourceName) ??
                              throw new InvalidOperationException("UsageInstructions embedded resource not found.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    });
    
    public static string GetConventionsMarkdown() => Conventions.Value;

    public static string GetUsageInstructionsMarkdown() => UsageInstructions.Value;
}
