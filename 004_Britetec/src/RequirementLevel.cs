/// <summary>
/// Three requirement levels with ascending explicit values, None being zero.
/// </summary>
public enum RequirementLevel
{
    None = 0,
    Optional = 1,
    Required = 2,
}
