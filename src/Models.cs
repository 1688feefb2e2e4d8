using System;
using System.Text.Json.Serialization;
namespace sds2_mcp;
/// <summary>
/// Positional records compare by value, so two summaries with equal fields count as duplicates in
/// sets or dictionaries.
/// </summary>
public record GroupMemberSummary(string Piecemark, int MainMemberNumber, int SubmemberCount);
public record GridLineSummary(string Name, string GridType);
public record UDCSummary(string Name, string MemberType);
public record MemberTypeInfo(string MemberType, string MemberTypeDescription);
public record MemberCountEntry(string MemberType, string MemberTypeDescription, int Count);
public record MemberWeightItem(int MemberNumber, double Weight);
public record MaterialWeightItem(int MemberNumber, int MaterialIndex, double Weight);
/// <summary>
/// DateTime keeps whatever Kind the caller passes, and nothing here converts CreatedAtUtc to UTC.
/// </summary>
public record ResourceWriteResult(string ResourceUri, string Kind, string JobId, DateTime CreatedAtUtc, int ItemCount);
