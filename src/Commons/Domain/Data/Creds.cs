using System;

namespace Commons.Domain.Data
{
    /// <summary>
    /// What a repository needs to reach the database: the connection string, and the user and the
    /// type of role the calls are made for.
    /// </summary>
    public class Creds
    {
        public string ConnectionString { get; }
        public int UserId { get; }
        public Type RoleType { get; }

        public Creds(string connectionString, int userId, Type roleType)
        {
            ConnectionString = connectionString;
            UserId = userId;
            RoleType = roleType;
        }
    }
}
