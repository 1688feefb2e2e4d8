// Stand-in for the CAD program's .NET API (DesignData.SDS2): linking to the installation.
// The stand-in is the installation, so linking always succeeds.
namespace DesignData.SDS2;

public enum MajorVersion
{
    SDS2027 = 2027,
}

public static class Linker
{
    public static bool Link(MajorVersion version, int minorVersion = 0) => true;
}
