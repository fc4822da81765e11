using System;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// A user of the program, as the user table holds it.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public UserRoleEnum Role { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public int LockCount { get; set; }
    }
}
