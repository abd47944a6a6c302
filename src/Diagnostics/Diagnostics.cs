// The mod's ActuallyWorkingEmployees.Diagnostics namespace. Fix5ClearReasons and Fix6ReachCache import it but call
// none of its members (Sev and the diagnosis types live in ActuallyWorkingEmployees.Features.Diagnostics), so it
// declares no types; the declaration alone lets their usings resolve.
namespace ActuallyWorkingEmployees.Diagnostics
{
}
