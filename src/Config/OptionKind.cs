namespace ActuallyWorkingEmployees.Config
{
    /// <summary>The value type of an option, as the phone app and the sync read it.</summary>
    public enum OptionKind { Bool, Int, Float, Choice }
}
