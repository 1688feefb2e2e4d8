namespace sds2_mcp;

/// <summary>
/// The namespace of the CAD program's API. Expression roots written without arguments, such as
/// Job() or Fabricator(), are looked up only among the types under it.
/// </summary>
internal static class CadApi
{
    internal const string Namespace = "DesignData.SDS2";
}
