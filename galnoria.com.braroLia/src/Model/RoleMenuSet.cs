namespace galnoria.com.braroLia.Model
{
    /// <summary>A role-scoped menu set (standard-device access locks).</summary>
    public sealed record RoleMenuSet(
        string? IdentificationMenuId,
        string? ParameterMenuId,
        string? ObservationMenuId,
        string? DiagnosisMenuId);
}
