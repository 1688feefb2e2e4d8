/*
 * Declares two generic delegate types for the partial tools class: one turns a handle into JSON,
 * the other parses a handle back.
 */
using FloatMathUtils;
using GeometryUtils;

using DesignData.SDS2.Database;
using DesignData.SDS2.Model;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace sds2_mcp;

/// <summary>
/// SDS2 MCP Tools Implementation
/// </summary>
internal sealed partial class SDS2ToolsImpl
{
    private delegate JsonNode ToJsonHandle<T>(T handle);

    /// <summary>
    /// The bool result reports whether parsing succeeded, and the handle comes back through the out
    /// parameter.
    /// </summary>
    private delegate bool TryParseHandle<T>(JsonElement item, out T handle);
}
