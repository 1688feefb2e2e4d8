// Stand-in for the CAD program's .NET API (DesignData.SDS2.Python): a Python object seen from .NET,
// holding the attributes its builder gave it.
namespace DesignData.SDS2.Python;

public class DynamicPython
{
    public Dictionary<string, object?> Attributes { get; } = new();

    public object? GetPythonAttribute(string name) => Attributes.GetValueOrDefault(name);

    /// <summary>The attribute names, as dir() lists them, without those starting with an underscore.</summary>
    public List<string> ListAttributeNames() => Attributes.Keys.Where(n => !n.StartsWith('_')).ToList();
}
