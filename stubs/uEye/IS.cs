// Stand-in for the maker's uEye camera SDK wrapper assembly: IS, the SDK's parameter placeholders.
public static class IS
{
    /// <summary>Leaves a parameter at its current value.</summary>
    public const int IGNORE_PARAMETER = -1;
}
