using Dapper;
using System.Data;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Models
{
    /// <summary>
    /// One row in user_permissions. A user has one row for each granted permission name.
    /// </summary>
    public class UserPermission
    {
        [Column("user_id")]
        public int UserID { get; set; }
        [Column("permission")]
        public string Permission { get; set; }

        public static List<UserPermission> GetPermissionByUserID(int userID)
        {
            string sql = "SELECT [user_id],[permission] FROM [user_permissions] WHERE user_id=@userID";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    return conn.Query<UserPermission>(sql, new { userID }).ToList();
                }
            }
            catch (Exception ex)
            {
                return new List<UserPermission>();
            }
        }

        /// <summary>
        /// Replaces the whole permission set: the old rows are deleted, then the new list is
        /// inserted. The two steps run in one transaction, so a failed insert leaves the old
        /// permissions in place, and the error is passed on to the caller.
        /// </summary>
        public static void UpdateUserPermissions(int userID, List<UserPermission> permissions)
        {
            string sql = "DELETE FROM [user_permissions] WHERE user_id=@userID";
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                using (IDbTransaction tx = conn.BeginTransaction())
                {
                    conn.Execute(sql, new { userID }, tx);

                    sql = "INSERT INTO [user_permissions] ([user_id],[permission]) VALUES(@UserID,@Permission)";
                    // Dapper runs the INSERT once for each item in the list. An empty list inserts
                    // nothing, which removes every permission the user had.
                    conn.Execute(sql, permissions, tx);
                    tx.Commit();
                }
            }
        }
    }
}
