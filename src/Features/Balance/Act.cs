namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// The station action an employee's active behaviour performs, as ActionKinds classifies it; the
/// key of each role's table of timed actions (ActSpec). None stands for any other behaviour.
/// </summary>
internal enum Act
{
    None,
    LabOvenStart,
    LabOvenFinish,
    Cauldron,
    Chemistry,
    Mixing,
    DryingStart,
    SpawnStation,
    Packaging,
    BrickPress,
    MoveItem,
}
