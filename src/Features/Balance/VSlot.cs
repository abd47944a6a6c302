namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Which value of an object Vanilla remembers: one slot per field the balance features write, so
/// one object keeps a separate vanilla value for each.
/// </summary>
internal enum VSlot
{
    /// <summary>An employee's default walking speed.</summary>
    Walk,
    /// <summary>An employee's or prefab's daily wage.</summary>
    Wage,
    /// <summary>An employee's or prefab's signing fee.</summary>
    Fee,
    /// <summary>A list field's maximum item count, or a mixing station's batch size.</summary>
    Max,
    /// <summary>A packager's route limit.</summary>
    Routes,
    /// <summary>A property's employee capacity.</summary>
    Capacity,
    /// <summary>A pot's grow speed multiplier or a colony's grow time.</summary>
    Grow,
    /// <summary>A cauldron's cook time.</summary>
    Cook,
    /// <summary>A mixing station's time per item.</summary>
    Time,
    /// <summary>A packager's packaging speed multiplier.</summary>
    PackagingSpeed,
}
