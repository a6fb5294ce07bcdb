/*
 * Asks for a password in a modal dialog and returns it to the caller through EnsureExecute. When
 * remembering is allowed, ticking the checkbox checks the typed password by comparing its hash
 * with the stored hash. Only after that check passes does OK give the current user full control of
 * the SOFTWARE\manufacturer\software key under the current user hive and write the stored hash
 * there as "lab". AllowRemember is static, set just before the window is built and cleared after
 * it closes, so it applies to that one showing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Windows.Media.Imaging;

namespace WPC40
{
    /// <summary>
    /// Logica di interazione per WindowPassword.xaml
    /// </summary>
    public partial class WindowPassword : Window
    {
        private enum ExitCode : int
        {
            Success = 0,
            NotAuthorized = 1,
            NoKey = 2,
            UnknownError = 10
        }

        /// <summary>
        /// Set true only by a ticked checkbox whose password check passed; OK writes the registry
        /// only when it is true.
        /// </summary>
        private bool check = false;
        private static bool AllowRemember = false;
        public String password;

        public WindowPassword()
        {
            InitializeComponent();
            System.Uri iconUri = new System.Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(iconUri);
            tbPassword.Focus();

            if (AllowRemember)
                ckbCh1.Visibility = Visibility.Visible;
            else
                ckbCh1.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Blocks until the dialog closes and returns the password field, which stays null unless
        /// OK was pressed, since only BtOK_Click assigns it.
        /// </summary>
        public static String EnsureExecute()
        {
            // Has to be set before the constructor runs, because the constructor reads it to show
            // or hide the checkbox.
            AllowRemember = MainWindow.AppWindow.GetAllowRemember();
            WindowPassword winpass = new WindowPassword();
            winpass.Owner = MainWindow.AppWindow;
            winpass.ShowDialog();
            AllowRemember = false;
            return (winpass.password);


        }

        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            password = tbPassword.Password;

            if (check)
            {
                //riscrivere la chiave per la password

                string hash = MainWindow.AppWindow.GetPasswordHash();
                string software = MainWindow.AppWindow.GetSoftware();
                string manufacturer = MainWindow.AppWindow.GetManufacturer();
                string path = "SOFTWARE\\" + manufacturer + "\\" + software;

                string user = Environment.UserDomainName + "\\" + Environment.UserName;

                // ChangePermissions is requested because the key's access rules are rewritten
                // before the value is set.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions);
                RegistrySecurity rs = key.GetAccessControl();
                RegistryAccessRule accRule = new RegistryAccessRule(user,
                    RegistryRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                rs.AddAccessRule(accRule);

                key.SetAccessControl(rs);
                // Writes the stored hash from GetPasswordHash; the checkbox check has already
                // shown it equals the hash of the typed password.
                key.SetValue("lab", hash);
                key.Close();
            }
            Close();
        }

        private void CkbCh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //Controlla se la password in memoria corrisponde alla password inserita nella casella di testo

                CheckBox ckb = (CheckBox)sender;
                string old_password = MainWindow.AppWindow.GetPasswordHash();
                string new_password = MainWindow.AppWindow.hash(tbPassword.Password);

                // On a mismatch the box is unticked and check cleared; an exception anywhere in
                // the check is swallowed and leaves check unchanged.
                if (old_password != new_password)
                {
                    MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordRememberFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    ckb.IsChecked = false;
                    check = false;
                    return;
                }
                check = ckb.IsChecked == true;

            }
            catch (Exception)
            {
            }
        }

        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
