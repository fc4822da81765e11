/*
 * A WPF settings page that themes itself for dark or light mode, keeps a snapshot of the
 * application settings, and lists the users stored in the database's UserTable. The constructor
 * fills the page's resource dictionary with theme brushes, colors and button images. Each Loaded
 * event does four things in order: it picks which controls to show from _isVet, copies
 * Properties.Settings.Default into the backup fields, starts loading the user grid, and sets
 * button enablement from the logged-in user's role. RestoreSettings writes that snapshot back, and
 * SetDefaultSettings resets everything to zero or null. The add, edit and delete buttons open
 * modal dialogs and then reload the list, and the Unloaded handler saves the settings.
 */
using CommonLibs;
using Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace ECG
{
    public partial class SystemSetupPage : Page
    {
        /// <summary>
        /// Decides what the Loaded handler shows. When true, the race label and combo are collapsed
        /// and the OSK label and combo are visible; when false, it is the reverse.
        /// </summary>
        private bool _isVet;
        /// <summary>
        /// This field and the ones after it, down to _generalOSK, hold the snapshot that
        /// BackupSettings takes on every Loaded and that RestoreSettings writes back. Before the
        /// first Loaded they keep their default values of zero or null.
        /// </summary>
        private int _generalLanguage;
        private int _generalStartOption;
        private int _generalAutoReturn;
        private int _generalDateFormat;
        private int _generalHeightUnit;
        private int _generalWeightUnit;
        private int _generalRaceDefault;
        private int _generalRemoveOldFile;
        private int _generalLeadNotation;
        private string _hospitalName;
        private string _doctorName;
        private string _location;
        private int _securityAutoStadnby;
        private int _securityAutoShutdown;
        private int _securitySSO;
        private int _generalOSK;

        /// <summary>
        /// Chooses how AddResource turns its string into a resource. Color and ColorBrush parse the
        /// string as a color, and the two PngImage values add it to a pack URI for the White or
        /// Black resources folder.
        /// </summary>
        private enum ResourceEnum { Color, ColorBrush, PngImageWhite, PngImageBlack };
        /// <summary>
        /// The same instance is used as the grid's ItemsSource on every reload, and
        /// UserlistCollectionJob clears and refills it on the UI thread.
        /// </summary>
        private UserCollection _userCollection = new UserCollection();
        /// <summary>
        /// Number of rows asked for in each database read. The loading loop steps by this amount
        /// until it has covered _userlistCount rows; for example, 15 users give reads at offsets 0,
        /// 7 and 14.
        /// </summary>
        private const int _UserListGridPageSize = 7;
        /// <summary>
        /// Row count of UserTable, read by UpdateUserList just before each load starts; it is the
        /// upper bound of the paging loop.
        /// </summary>
        private long _userlistCount;

        /// <summary>
        /// The theme is applied once per page instance, straight after InitializeComponent, by
        /// adding keys to this.Resources. The Loaded and Unloaded handlers are hooked here, so if
        /// the page is loaded again it takes a fresh snapshot of the settings.
        /// </summary>
        public SystemSetupPage(bool isVet = false)
        {
            _isVet = isVet;
            this.InitializeComponent();
            InitializeTheme();
            this.Loaded += SystemSetupPage_Loaded;
            this.Unloaded += SystemSetupPage_Unloaded;
            _isVet = isVet;
        }

        /// <summary>
        /// The snapshot is taken before the user can change anything on the page, so
        /// RestoreSettings can return to the values in force when the page appeared. The user list
        /// is still loading when UpdateButtonStatus runs.
        /// </summary>
        private void SystemSetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Show appropriate setting
            lbRace.Visibility = (_isVet == true) ? Visibility.Collapsed : Visibility.Visible;
            cbRace.Visibility = (_isVet == true) ? Visibility.Collapsed : Visibility.Visible;
            lbOSK.Visibility = (_isVet == true) ? Visibility.Visible : Visibility.Collapsed;
            cbOSK.Visibility = (_isVet == true) ? Visibility.Visible : Visibility.Collapsed;

            this.BackupSettings();
            this.UpdateUserList();
            this.UpdateButtonStatus();
        }

        /// <summary>
        /// Saves whatever Properties.Settings.Default holds at that moment: edits made on the page,
        /// or the backup values if RestoreSettings ran first.
        /// </summary>
        private void SystemSetupPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Dark mode is checked only here, so the theme does not follow later changes to the mode.
        /// </summary>
        private void InitializeTheme()
        {
            if (CommonLibs.Utils.IsDarkMode() == true)
            {
                this.SetDarkTheme();
            }
            else
            {
                this.SetWhiteTheme();
            }
        }

        /// <summary>
        /// Light palette. It adds the same set of keys as SetDarkTheme, so whichever theme is
        /// chosen, every key that both methods supply is present.
        /// </summary>
        private void SetWhiteTheme()
        {
            this.AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#e9f2f9");
            this.AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
            this.AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TableHighBkBrush", "#e5f4fc");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#f0f4f6");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#d9e1e7");
            this.AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#80a8d0");
            this.AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#f5f8fa");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888888");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eeeeee");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888888");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            this.AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            this.AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#7e98b2");
            this.AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");
            this.AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        /// <summary>
        /// Dark palette. It uses the same keys as SetWhiteTheme, and the button images come from
        /// the Black folder.
        /// </summary>
        private void SetDarkTheme()
        {
            this.AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#494f5e");
            this.AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#272b36");
            this.AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#b1b8cc");
            this.AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#d6dbe9");
            this.AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#585e6e");
            this.AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#b1b8cc");
            this.AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#d6dbe9");
            this.AddResource(ResourceEnum.ColorBrush, "TableHighBkBrush", "#273c7c");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#585e6e");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#383e4b");
            this.AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#abbdf2");
            this.AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#585e6e");
            this.AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#494f5e");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#70788e");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            this.AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#111319");
            this.AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#cbd2e6");
            this.AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#111319");
            this.AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#cbd2e6");
            this.AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#70788e");
            this.AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            this.AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");
            this.AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    this.Resources.Add(name, (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new System.Windows.Media.BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// Adds one image for each button state (default, select, over and disable) under the keys
        /// ButtonEU, ButtonEC, ButtonO and ButtonD, all taken from the folder that the argument
        /// selects.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            this.AddResource(blackOrWhite, "ButtonEU", "button-208-x-48-default.png");
            this.AddResource(blackOrWhite, "ButtonEC", "button-208-x-48-select.png");
            this.AddResource(blackOrWhite, "ButtonO", "button-208-x-48-over.png");
            this.AddResource(blackOrWhite, "ButtonD", "button-208-x-48-disable.png");
        }

        /// <summary>
        /// Called from the Loaded handler, so each time the page loads it overwrites the previous
        /// snapshot with the current settings.
        /// </summary>
        private void BackupSettings()
        {
            _generalLanguage = Properties.Settings.Default.generalLanguage;
            _generalStartOption = Properties.Settings.Default.generalStartOption;
            _generalAutoReturn = Properties.Settings.Default.generalAutoReturn;
            _generalDateFormat = Properties.Settings.Default.generalDateFormat;
            _generalHeightUnit = Properties.Settings.Default.generalHeightUnit;
            _generalWeightUnit = Properties.Settings.Default.generalWeightUnit;
            _generalRaceDefault = Properties.Settings.Default.generalRaceDefault;
            _generalRemoveOldFile = Properties.Settings.Default.generalRemoveOldFile;
            _generalLeadNotation = Properties.Settings.Default.generalLeadNotation;
            _hospitalName = Properties.Settings.Default.hospitalName;
            _doctorName = Properties.Settings.Default.doctorName;
            _location = Properties.Settings.Default.location;
            _securityAutoStadnby = Properties.Settings.Default.securityAutoStandby;
            _securityAutoShutdown = Properties.Settings.Default.securityAutoShutdown;
            _securitySSO = Properties.Settings.Default.securitySSO;
            _generalOSK = Properties.Settings.Default.generalOSK;
        }

        /// <summary>
        /// Saves straight away, unlike RestoreSettings. The backup fields are left untouched, so
        /// calling RestoreSettings afterwards still returns the values taken at load.
        /// </summary>
        public void SetDefaultSettings()
        {
            Properties.Settings.Default.generalLanguage = 0;
            Properties.Settings.Default.generalStartOption = 0;
            Properties.Settings.Default.generalAutoReturn = 0;
            Properties.Settings.Default.generalDateFormat = 0;
            Properties.Settings.Default.generalHeightUnit = 0;
            Properties.Settings.Default.generalWeightUnit = 0;
            Properties.Settings.Default.generalRaceDefault = 0;
            Properties.Settings.Default.generalRemoveOldFile = 0;
            Properties.Settings.Default.generalLeadNotation = 0;
            Properties.Settings.Default.hospitalName = null;
            Properties.Settings.Default.doctorName = null;
            Properties.Settings.Default.location = null;
            Properties.Settings.Default.securityAutoStandby = 0;
            Properties.Settings.Default.securityAutoShutdown = 0;
            Properties.Settings.Default.securitySSO = 0;
            Properties.Settings.Default.generalOSK = 0;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Does not call Save, so the restored values reach storage only through a later Save, such
        /// as the one in the Unloaded handler.
        /// </summary>
        public void RestoreSettings()
        {
            Properties.Settings.Default.generalLanguage = _generalLanguage;
            Properties.Settings.Default.generalStartOption = _generalStartOption;
            Properties.Settings.Default.generalAutoReturn = _generalAutoReturn;
            Properties.Settings.Default.generalDateFormat = _generalDateFormat;
            Properties.Settings.Default.generalHeightUnit = _generalHeightUnit;
            Properties.Settings.Default.generalWeightUnit = _generalWeightUnit;
            Properties.Settings.Default.generalRaceDefault = _generalRaceDefault;
            Properties.Settings.Default.generalRemoveOldFile = _generalRemoveOldFile;
            Properties.Settings.Default.generalLeadNotation = _generalLeadNotation;
            Properties.Settings.Default.hospitalName = _hospitalName;
            Properties.Settings.Default.doctorName = _doctorName;
            Properties.Settings.Default.location = _location;
            Properties.Settings.Default.securityAutoStandby = _securityAutoStadnby;
            Properties.Settings.Default.securityAutoShutdown = _securityAutoShutdown;
            Properties.Settings.Default.securitySSO = _securitySSO;
            Properties.Settings.Default.generalOSK = _generalOSK;
        }

        /// <summary>
        /// The count is read on the calling thread before the job starts. The task is not awaited,
        /// so this method returns before the grid is filled.
        /// </summary>
        private void UpdateUserList()
        {
            var db = SecureSQLite3Interface.GetInstance();
            _userlistCount = db.ReadRecordCountFrom("UserTable", null);

            UserDataGrid.ItemsSource = _userCollection;

            // The job immediately sends all its work back to the UI thread through
            // Dispatcher.Invoke, so the database reads themselves run on the UI thread.
            var task = Task.Run(() => UserlistCollectionJob(db));
        }

        /// <summary>
        /// Reloads the whole list in pages of _UserListGridPageSize rows, newest Id first. The date
        /// format is read from the settings each time the job runs, so a reload picks up a format
        /// that has changed.
        /// </summary>
        private void UserlistCollectionJob(SecureSQLite3Interface db)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                _userCollection.Clear();
                string dateFormat = CommonLibs.Utils.GetDateFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat);
                // With _userlistCount of 0 the loop never runs and the grid is left empty after
                // the Clear.
                for (var rows = 0; rows < _userlistCount; rows += _UserListGridPageSize)
                {
                    var dataSet = db.ReadRecordFrom("UserTable", null, "ORDER BY Id DESC", rows, _UserListGridPageSize);
                    if (dataSet.Tables.Count > 0)
                    {
                        foreach (var row in dataSet?.Tables[0].Rows)
                        {
                            // Name and Password are trimmed before they are shown. The full
                            // DateTime values are kept alongside the formatted date strings so
                            // that DeleteButton_Click can rebuild the record.
                            var index = (row as System.Data.DataRow).Field<int>("Id");
                            var name = (row as System.Data.DataRow).Field<string>("Name").Trim();
                            var password = (row as System.Data.DataRow).Field<string>("Password").Trim();
                            var roleNum = (row as System.Data.DataRow).Field<int>("Role");
                            // A Role value outside Admin, Doctor and User makes UserRoleLabelFrom
                            // throw. That stops the fill, and only the rows added before it stay
                            // in the grid.
                            var role = (UserRoleEnum)roleNum;
                            var roleLabel = UserRoleLabelFrom(role);
                            var creation = (row as System.Data.DataRow).Field<DateTime>("CreationDate");
                            var expire = (row as System.Data.DataRow).Field<DateTime>("ExpireDate");
                            var creationDate = creation.Date.ToString(dateFormat);
                            var expireDate = expire.Date.ToString(dateFormat);

                            _userCollection.Add(new UserListItem()
                            {
                                IsChecked = false,
                                Id = index,
                                Name = name,
                                Password = password,
                                Role = roleLabel,
                                RoleVal = role,
                                CreationDate = creationDate,
                                ExpireDate = expireDate,
                                Creation = creation,
                                Expire = expire,
                            });
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Maps each role that is shown to a localized label; any other role throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string UserRoleLabelFrom(UserRoleEnum role)
        {
            string label;
            switch (role)
            {
                case UserRoleEnum.Admin:
                    label = Properties.Resources.ADMIN;
                    break;
                case UserRoleEnum.Doctor:
                    label = Properties.Resources.PHYSICIAN;
                    break;
                case UserRoleEnum.User:
                    label = Properties.Resources.TECHNICIAN;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }
            return label;
        }

        /// <summary>
        /// The IsLoaded check skips selection changes that fire before Loaded, which already loads
        /// the list. A later change reloads the list, so the dates are formatted again with the
        /// current setting.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsLoaded == true)
            {
                this.UpdateUserList();
            }
        }

        /// <summary>
        /// IsChecked is cleared so the button does not stay pressed. The list is reloaded after the
        /// dialog closes, whatever happened in it.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddButton.IsChecked = false;
            var addUserWindow = new UserSetupWindow();
            addUserWindow.ShowDialog();
            this.UpdateUserList();
        }

        /// <summary>
        /// The password asked for is the logged-in user's, not the selected row's. The selected
        /// grid item is passed to the dialog for editing.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            EditButton.IsChecked = false;
            var passwordWindow = new PasswordWindow() { RealPassword = ECGModule.User.Password };
            passwordWindow.ShowDialog();
            if (passwordWindow.IsPassed == true)
            {
                var editUserWindow = new UserSetupWindow() { User = (UserListItem)UserDataGrid.SelectedItem };
                editUserWindow.ShowDialog();
                this.UpdateUserList();
            }
        }

        /// <summary>
        /// Builds a User from the selected row's name, password, role and both full dates, and
        /// passes it to DeleteRecord; the row's Id is not copied into that User.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            DeleteButton.IsChecked = false;
            var passwordWindow = new PasswordWindow() { RealPassword = ECGModule.User.Password };
            passwordWindow.ShowDialog();
            if (passwordWindow.IsPassed == true)
            {
                var userListItem = (UserListItem)UserDataGrid.SelectedItem;
                var users = new List<User>() { new User() { Name = userListItem.Name, Password = userListItem.Password, Role = userListItem.RoleVal, CreationDate = userListItem.Creation, ExpireDate = userListItem.Expire } };
                ECGModule.DB.DeleteRecord(users);
                this.UpdateUserList();
            }
        }

        /// <summary>
        /// Sets button enablement by role. SuperUser can add, edit and delete, and the SSO box is
        /// enabled only when UserTable has at least one row. Admin can add, edit and delete, and
        /// the SSO box is always enabled. Any other role can edit only its own row, cannot delete
        /// or use SSO, and can add only while IsExistAdminUser reports no admin.
        /// </summary>
        private void UpdateButtonStatus()
        {
            if (ECGModule.User.Role == UserRoleEnum.SuperUser)
            {
                this.UpdateUserInfoEditable();
                ssoBox.IsEnabled = ECGModule.DB.ReadRecordCountFrom("UserTable", null) > 0 ? true : false;
            }
            else if (ECGModule.User.Role == UserRoleEnum.Admin)
            {
                this.UpdateUserInfoEditable();
                ssoBox.IsEnabled = true;
            }
            else
            {
                var isLoginUser = false;
                if (UserDataGrid.SelectedIndex >= 0)
                {
                    // A row counts as the logged-in user's own when its name equals the current
                    // user's name.
                    isLoginUser = (((UserListItem)UserDataGrid.SelectedItem).Name == ECGModule.User.Name) ? true : false;
                }

                AddButton.IsEnabled = false;
                // Both operands are bools that have already been worked out, so the
                // non-short-circuit & gives the same result as &&.
                EditButton.IsEnabled = ((UserDataGrid.SelectedIndex >= 0) & isLoginUser) ? true : false;
                DeleteButton.IsEnabled = false;
                ssoBox.IsEnabled = false;

                // This line sets Add's final state for these roles and replaces the false set
                // above.
                AddButton.IsEnabled = ECGModule.DB.IsExistAdminUser() == false ? true : false;
            }
        }

        /// <summary>
        /// Add is always enabled; Edit and Delete need a selected row.
        /// </summary>
        private void UpdateUserInfoEditable()
        {
            AddButton.IsEnabled = true;
            if (UserDataGrid.SelectedIndex >= 0)
            {
                EditButton.IsEnabled = true;
                DeleteButton.IsEnabled = true;
            }
            else
            {
                EditButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Re-checks the buttons on every selection, because Edit and Delete depend on whether a
        /// row is selected and, for ordinary users, on whose row it is.
        /// </summary>
        private void UserDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateButtonStatus();
        }
    }
}
