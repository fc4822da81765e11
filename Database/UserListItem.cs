using System;
using System.Collections.ObjectModel;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// A user as the user list shows it: role and dates as labels, with their values beside them.
    /// </summary>
    public class UserListItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public UserRoleEnum RoleVal { get; set; }
        public string CreationDate { get; set; }
        public string ExpireDate { get; set; }
        public DateTime Creation { get; set; }
        public DateTime Expire { get; set; }
        public bool IsChecked { get; set; }
    }

    public class UserCollection : ObservableCollection<UserListItem>
    {
    }
}
