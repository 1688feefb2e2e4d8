/*
 * Positional records for URI-addressed resources: a summary with kind, job, UTC creation time and
 * item count, and a member-number count with preview numbers.
 */
using System.Text.Json.Serialization;

namespace sds2_mcp;

public record ResourceSummary(
    string ResourceUri,
    string Kind,
    string JobId,
    DateTime CreatedAtUtc,
    int ItemCount);

public record MemberIdResource(
    int Count,
    List<int> PreviewMemberNumbers,
    string ResourceUri);
