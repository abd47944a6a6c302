// The mod's ActuallyWorkingEmployees.Infrastructure namespace. Fix1Standstill, Fix2ChemistWork and WhipStoredItem
// import it but call none of its members, so it declares no types; the declaration alone lets their usings resolve.
namespace ActuallyWorkingEmployees.Infrastructure
{
}
