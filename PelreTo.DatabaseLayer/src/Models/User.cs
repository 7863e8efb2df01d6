/*
 * Maps rows of the users table and offers static SQLite methods through Dapper to look up, list
 * and save accounts, plus a pass-through for password checks. Lookups catch every error and return
 * a blank User or an empty list. SaveUser keeps the stored password when an update arrives with a
 * blank one, and gives each new user a Dashboard permission row. Password text is kept out of JSON
 * output, while JSON input can still set it through PasswordInput.
 */
using PelreTo.DatabaseLayer.Helpers;
using Dapper;
using System.Data;
using System.Text.Json.Serialization;

namespace PelreTo.DatabaseLayer.Models
{
    public class User
    {
        public int ID { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("user_name")]
        public string UserName { get; set; }

        [Column("password")]
        [JsonIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Write-only twin of Password: JSON input named password sets Password, while JsonIgnore
        /// on Password keeps it out of JSON output.
        /// </summary>
        [JsonPropertyName("password")]
        public string PasswordInput { set => Password = value; }

        [Column("active")]
        public bool Active { get; set; }

        [Column("failed_attempts")]
        public int FailedAttempts { get; set; }

        /// <summary>
        /// Kept as text exactly as stored; nothing here parses it.
        /// </summary>
        [Column("locked_until")]
        public string LockedUntil { get; set; }

        public static bool CheckUserLogin(string password, string correctHash)
        {
            // Passes the plain input and the stored value straight to
            // PasswordHash.ValidatePassword.
            return PasswordHash.ValidatePassword(password, correctHash);
        }

        public static User GetUserByUserName(string userName)
        {
            string sql = "SELECT [ID],[name],[user_name],[password],[active],[failed_attempts],[locked_until] FROM [users] WHERE user_name=@userName";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    return conn.QuerySingle<User>(sql, new { userName });
                }
            }
            catch (Exception ex)
            {
                // A missing user gives a blank User with ID 0 and a null Password, not null.
                return new User();
            }
        }

        public static User GetUserByID(int ID)
        {
            User user = new User();
            string sql = "SELECT [ID],[name],[user_name],[password],[active],[failed_attempts],[locked_until] FROM [users] WHERE ID=@ID";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    return conn.QuerySingle<User>(sql, new { ID });
                }
            }
            catch (Exception ex)
            {
                return user;
            }
        }

        public static List<User> GetAllUsers()
        {
            // The account whose user name is exactly Admin is left out of the list.
            string sql = "SELECT [ID],[name],[user_name],[password],[active],[failed_attempts],[locked_until] FROM [users] WHERE user_name <> 'Admin'";
            try
            {
                using (IDbConnection conn = Database.GetSqLiteConnection())
                {
                    conn.Open();
                    return conn.Query<User>(sql).ToList();
                }
            }
            catch (Exception ex)
            {
                return new List<User>();
            }
        }

        public static User SaveUser(User user)
        {
            using (IDbConnection conn = Database.GetSqLiteConnection())
            {
                conn.Open();
                if (user.ID != 0)
                {
                    //perform check if the password is Blank, if so then set the old password
                    var currentUser = GetUserByID(user.ID);

                    // Example: an update with Password "  " takes the stored password; if that
                    // lookup failed, GetUserByID's blank User supplies null and the statement
                    // below omits the password column.
                    if (string.IsNullOrWhiteSpace(user.Password))
                    {
                        user.Password = currentUser.Password;
                    }

                    var sqlUpdate = @"UPDATE [users] SET name =@Name, user_name =@UserName, password =@Password, active =@Active, failed_attempts =@FailedAttempts, locked_until =@LockedUntil WHERE ID =@ID";
                    if (string.IsNullOrEmpty(user.Password))
                        sqlUpdate = @"UPDATE [users] SET name =@Name, user_name =@UserName, active =@Active, failed_attempts =@FailedAttempts, locked_until =@LockedUntil WHERE ID =@ID";

                    conn.Execute(sqlUpdate, user);
                    return user;
                }
                else
                {
                    // failed_attempts and locked_until are not set by this insert.
                    var sqlInsert  = @"INSERT INTO [users]([name],[user_name],[password],[active]) VALUES(@Name,@UserName,@Password, @Active); SELECT last_insert_rowid();";

                    // The id from last_insert_rowid() feeds the default permission row, which
                    // INSERT OR IGNORE skips instead of failing when it would break a constraint.
                    var userId = conn.QuerySingle<Int32>(sqlInsert, user);

                    // Insert default permissions for new user
                    conn.Execute(@"INSERT OR IGNORE INTO [user_permissions] ([user_id], [permission]) VALUES (@UserID, @Permission)", 
                        new { UserID = userId, Permission = "Dashboard" });

                    // The result is re-read on a separate connection; the passed object's ID stays
                    // 0.
                    return GetUserByID(userId);
                }
            }
        }
    }
}
