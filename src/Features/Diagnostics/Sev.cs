namespace ActuallyWorkingEmployees.Features.Diagnostics;

/// <summary>How much a diagnosis needs the player, least first: badges and findings sort by it, highest first.</summary>
internal enum Sev
{
    Info,
    Warning,
    Problem,
}
