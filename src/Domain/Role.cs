namespace calsaza.NET.Domain
{
    /// <summary>
    /// The role type the station's database credentials are issued for.
    /// </summary>
    public enum Role
    {
    }
}
