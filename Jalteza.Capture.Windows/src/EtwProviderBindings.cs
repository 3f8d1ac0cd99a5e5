namespace Jalteza.Capture.Windows;

/// <summary>
/// Stable provider names and event IDs for the Windows providers Jalteza consumes.
/// Centralised here because these IDs are schema-version sensitive — when a build changes
/// one we want the diff in a single file.
/// </summary>
internal static class EtwProviderBindings
{
    /// <summary>
    /// Names are compared exactly against TraceEvent's ProviderName, so any change in spelling
    /// stops matching.
    /// </summary>
    internal const string KernelProcess = "Microsoft-Windows-Kernel-Process";
    internal const string KernelFile = "Microsoft-Windows-Kernel-File";
    internal const string DnsClient = "Microsoft-Windows-DNS-Client";

    /// <summary>
    /// IDs are meaningful only together with the provider they belong to.
    /// </summary>
    internal const int ProcessStart = 1;
    internal const int ProcessStop = 2;
    internal const int FileWrite = 16;
    internal const int DnsQueryCompleted = 3008;
}
