using System.ComponentModel;
using ModelContextProtocol.Server;

namespace sds2_mcp
{
    /// <summary>
    /// MCP resources that expose reference documentation (conventions, usage instructions) for SDS2 model interaction.
    /// </summary>
    [McpServerResourceType]
    internal sealed class SDS2Resources
    {
        /// <summary>
        /// Each resource is a static method, so no instance state is involved in serving it.
        /// </summary>
        [McpServerResource(
            UriTemplate = "sds2://conventions",
            Name = "sds2-conventions",
            MimeType = "text/markdown",
            Title = "SDS2 MCP Conventions & Glossary")]
        [Description("Reference document covering units, coordinate system, key terms, and general conventions for the SDS2 MCP server.")]
        public static string GetConventions() => EmbeddedDocs.GetConventionsMarkdown();

        [McpServerResource(
            UriTemplate = "sds2://usage-instructions",
            Name = "sds2-usage-instructions",
            MimeType = "text/markdown",
            Title = "SDS2 MCP Usage Instructions")]
        [Description("Guidelines for using SDS2 MCP server APIs and tools.")]
        public static string GetUsageInstructions() => EmbeddedDocs.GetUsageInstructionsMarkdown();
    }
}
