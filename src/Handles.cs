/*
 * Immutable records that carry 2D and 3D coordinates, vectors and routing text, and that point at
 * parts of a model by member number plus an end or indices instead of holding model objects. As
 * records they compare by value, so handles with equal fields are equal.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using DesignData.SDS2.Database;
using DesignData.SDS2.Detail;
using DesignData.SDS2.Exceptions;
using DesignData.SDS2.Model;
using DesignData.SDS2.Primitives;
using DesignData.SDS2.Python;
using DesignData.SDS2.Setup;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace sds2_mcp {
    /// <summary>
    /// Points at one end of a member through its number and a MemberEnd value.
    /// </summary>
    public record MemberEndHandle(int MemberNumber, MemberEnd End);

    public record Point2DData(double X, double Y);

    public record Point3DData(double X, double Y, double Z);

    /// <summary>
    /// Has the same fields as Point3DData but is a separate type, so a point and a vector with
    /// equal components never compare equal.
    /// </summary>
    public record Vector3DData(double X, double Y, double Z);

    public record RoutingData(string RouteType, string RouteDescription);

    public record MaterialHandle(int MemberNumber, int MaterialIndex);

    public record BoltHandle(int MemberNumber, int BoltIndex);

    public record WeldHandle(int MemberNumber, int WeldIndex);

    /// <summary>
    /// Finds a hole in two steps: the member, then a material on it, then the hole within that
    /// material.
    /// </summary>
    public record HoleHandle(int MemberNumber, int MaterialIndex, int HoleIndex);

}
