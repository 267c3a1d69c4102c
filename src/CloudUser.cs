/// <summary>The signed-in account as the ROI product cloud reports it.</summary>
public sealed class CloudUser {
    public string Id { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public string Role { get; set; }
    /// <summary>
    /// While true, catalog calls are refused until the password changes.
    /// </summary>
    public bool MustChangePassword { get; set; }
}
