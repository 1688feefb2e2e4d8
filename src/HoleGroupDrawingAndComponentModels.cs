/*
 * Positional records that carry plain values, compared by value, for hole groups, drawings,
 * created materials and components.
 */
using System.Collections.Concurrent;
using System.CommandLine;
using System.Text.Json;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using DesignData.SDS2.Database;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Microsoft.AspNetCore.Builder;
using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.StaticFiles;

namespace sds2_mcp;

/// <summary>
/// Two handles with the same three numbers compare equal, since records use value equality.
/// </summary>
public record HoleGroupHandle(int MemberNumber, int MaterialIndex, int HoleGroupIndex);
public record DrawingHandle(string Table, int Index);
/// <summary>
/// Holds the same three lists as CreatedMaterialRefs, plus the member number and end index.
/// </summary>
public record CreatedMaterialsData(int MemberNumber, int EndIndex, List<MaterialHandle> Materials, List<BoltHandle> Bolts, List<WeldHandle> Welds);
public record CreatedMaterialRefs(List<MaterialHandle> Materials, List<BoltHandle> Bolts, List<WeldHandle> Welds);
/// <summary>
/// EndIndex is nullable, so a summary may carry no end index.
/// </summary>
public record ComponentSummaryData(int ComponentIndex, string ComponentType, string DesignedSpecType, int? EndIndex, string InputSpecType, int MemberNumber);
