/*
 * Checks that the ConnectionType enum names exactly the connection types reported by
 * SDS2ToolsImpl.GetSystemConnectionTypes, after linking to a local SDS/2 installation. It prints
 * one PASS or FAIL line and lists any names missing on either side. It returns 0 on a pass or a
 * skip and 1 on a mismatch.
 */
namespace sds2_mcp;
internal static class ConnectionTypeTests
{
    const string Green = "\x1b[32m", Red = "\x1b[31m", Yellow = "\x1b[33m", Reset = "\x1b[0m";

    public static int RunTests()
    {
        Console.WriteLine();
        Console.WriteLine($"--- ConnectionType enum consistency ---");

        // Machines without an installed SDS/2 cannot link, so Linker.Link()
        // returns false. This is an environment limitation, not a product
        // failure, so it is reported as skipped (⚠ SKIP, exit 0) rather than
        // as a failure.
        if (!DesignData.SDS2.Linker.Link(DesignData.SDS2.MajorVersion.SDS2027, 0))
        {
            Console.WriteLine($"  {Yellow}⚠ SKIP{Reset}  ConnectionType matches GetSystemConnectionTypes()  →  no local SDS2 installation found; skipping (not a failure)");
            Console.WriteLine();
            Console.WriteLine($"{Yellow}⚠ Results: 0 passed, 0 failed, 1 skipped out of 1 tests.{Reset}");
            return 0;
        }

        // Both lists are sorted ordinally, so listed names come out in a stable, case-sensitive
        // order; names match only when exactly equal.
        var enumNames = Enum.GetNames(typeof(ConnectionType)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var reflected = SDS2ToolsImpl.GetSystemConnectionTypes().OrderBy(n => n, StringComparer.Ordinal).ToList();

        // The difference is taken in both directions because a name present on one side only shows
        // up in just one of them. Except also drops duplicates, so a repeated name is listed once.
        var missingFromEnum = reflected.Except(enumNames, StringComparer.Ordinal).ToList();
        var extraInEnum = enumNames.Except(reflected, StringComparer.Ordinal).ToList();

        var passed = missingFromEnum.Count == 0 && extraInEnum.Count == 0;
        var c = passed ? Green : Red;
        var sym = passed ? "✓" : "✗";
        var label = passed ? "PASS" : "FAIL";
        Console.WriteLine($"  {c}{sym} {label}{Reset}  ConnectionType matches GetSystemConnectionTypes()  " +
                          $"→  enum: {enumNames.Count} values, reflected: {reflected.Count} values");

        if (missingFromEnum.Count > 0)
            Console.WriteLine($"         Missing from ConnectionType enum: {string.Join(", ", missingFromEnum)}");
        if (extraInEnum.Count > 0)
            Console.WriteLine($"         In ConnectionType enum but not reflected by the API: {string.Join(", ", extraInEnum)}");

        Console.WriteLine();
        // The summary covers a single check, so the counts are always either 1 passed and 0 failed
        // or 0 passed and 1 failed.
        Console.WriteLine($"{c}{sym} Results: {(passed ? 1 : 0)} passed, {(passed ? 0 : 1)} failed out of 1 tests.{Reset}");
        return passed ? 0 : 1;
    }
}
