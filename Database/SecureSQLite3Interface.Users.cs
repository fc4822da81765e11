using System;
using System.Collections.Generic;
using System.Linq;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// Users of the program.
    /// </summary>
    public partial class SecureSQLite3Interface
    {
        public bool CreateRecord(User user)
        {
            return Insert("UserTable", user, "Id") > 0;
        }

        public bool UpdateRecord(User user)
        {
            return Update("UserTable", user, "Id");
        }

        /// <summary>
        /// Deletes the users of the given names.
        /// </summary>
        public void DeleteRecord(List<User> users)
        {
            foreach (var user in users)
            {
                Execute("DELETE FROM UserTable WHERE Name=@Name", ("@Name", user.Name));
            }
        }

        /// <summary>
        /// The user of a name; when there is none, a user of that name without password, id or role, which no password but
        /// the service password lets in.
        /// </summary>
        public User ReadUserInfo(string name)
        {
            return ReadItems<User>("SELECT * FROM UserTable WHERE Name=@Name", ("@Name", name)).FirstOrDefault() ?? new User { Name = name };
        }

        public bool IsExistSameUserName(string name)
        {
            return Run("SELECT COUNT(*) FROM UserTable WHERE Name=@Name", c => Convert.ToInt32(c.ExecuteScalar()), ("@Name", name)) > 0;
        }

        public bool IsExistAdminUser()
        {
            return ReadRecordCountFrom("UserTable", $"WHERE Role={(int)UserRoleEnum.Admin}") > 0;
        }
    }
}
