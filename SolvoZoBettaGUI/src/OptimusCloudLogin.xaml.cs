/*
 * Runs a login and registration dialog for a cloud account. Two expanders, of which the Expanded
 * handlers keep at most one open, decide whether OK validates and logs in or validates and
 * registers. The email must match EMAIL_REGEX and the password needs at least 8 characters;
 * registering also requires both password entries to match. On success the resulting account is
 * kept in Account and DialogResult is set to true, so the caller reads Account after ShowDialog
 * returns. A clickable text sends a password reset for the typed login email.
 */
using System;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Interaction logic for OptimusCloudLogin.xaml
    /// </summary>
    public partial class OptimusCloudLogin
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public OptimusCloudLogin()
        {
            this.InitializeComponent();

            Title = "Optimus Cloud";

            //set header icon
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));

            textBlock1.Text = Goldfish.Languages.Language.CloudLoginRegister;

            expLogin.Header = Goldfish.Languages.Language.CloudLogin;
            label1.Content = Squid.Languages.Language.Email;
            label2.Content = Squid.Languages.Language.Password;
            textBlock5.Text = Goldfish.Languages.Language.ForgotPassword;
            expRegister.Header = Goldfish.Languages.Language.CloudRegister;
            label3.Content = Squid.Languages.Language.Email;
            label4.Content = Squid.Languages.Language.Name;
            label5.Content = Squid.Languages.Language.Password;
            label6.Content = Goldfish.Languages.Language.ConfirmPassword;

            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            // The dialog opens in login mode.
            this.expLogin.IsExpanded = true;
        }

        /// <summary>
        /// Runs once the window's native handle has been created; the glass effect is applied after
        /// the base call.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GUILibrary.Helper.GlassHelper.AllGlass(this);
        }

        /// <summary>
        /// Only button1_Click assigns this. It holds whatever Login or Register returned, even when
        /// that value has no Token.
        /// </summary>
        public Betta.Cloud.OptimusCloudAccount Account { get; set; }

        private const string EMAIL_REGEX = @"[a-zA-Z0-9]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,4}";

        /// <summary>
        /// Closes without setting DialogResult, which a modal WPF window reports as false, and
        /// leaves Account unchanged.
        /// </summary>
        private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // cancel
            this.Close();
        }

        /// <summary>
        /// When neither expander is open, no branch runs and the Token check below reports failure
        /// whenever Account is null or has no Token.
        /// </summary>
        private void button1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // ok

            if (this.expLogin.IsExpanded == true)
            {
                // do login

                string email = this.txtLoginEmail.Text;
                string password = this.txtLoginPassword.Password;

                bool valid_email_format = email != null && System.Text.RegularExpressions.Regex.IsMatch(email, EMAIL_REGEX);
                // Login checks only the length; the confirmation field is used only when
                // registering.
                bool valid_password_format = password != null && password.Length >= 8;

                if (valid_email_format == false || valid_password_format == false)
                {
                    System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.EnterValidEmailPassword,
                      "NoiseTools", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                this.Account = Betta.Cloud.OptimusCloud.Login(email, password);
            }

            else if (this.expRegister.IsExpanded == true)
            {
                // do register

                string email = this.txtRegisterEmail.Text;
                string name = this.txtRegisterName.Text;
                string password = this.txtRegisterPassword.Password;
                string password2 = this.txtRegisterPassword2.Password;

                bool valid_email_format = email != null && System.Text.RegularExpressions.Regex.IsMatch(email, EMAIL_REGEX);
                // For registration the two password entries must be identical, so "password1" with
                // "Password1" is rejected.
                bool valid_password_format = password != null && password.Length >= 8 && password == password2;

                if (valid_email_format == false || valid_password_format == false)
                {
                    System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.EnterValidEmailPassword,
                      "NoiseTools", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    this.Account = Betta.Cloud.OptimusCloud.Register(email, name, password);
                }
                catch (Exception ex)
                {
                    // Only the exact messages "BANNED" and "PWNED" get their own warnings. Any
                    // other exception falls through to the Token check, where the unchanged
                    // Account leads to the generic failure box.
                    if (ex.Message == "BANNED")
                    {
                        System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.PasswordDisallowed_Banned,
                          "NoiseTools", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        return;
                    }
                    if (ex.Message == "PWNED")
                    {
                        System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.PasswordDisallowed_Pwned,
                          "NoiseTools", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        return;
                    }
                }
            }

            // Success means an account with a Token. Account stays readable by the caller
            // after DialogResult is set.
            if (this.Account != null && this.Account.Token != null)
            {
                // login or registration success

                DialogResult = true;

                this.Close();
            }

            else
            {
                System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.CloudLoginRegisterFailed,
                      Goldfish.Languages.Language.OptimusCloud, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Collapsing the other expander keeps login and register mutually exclusive, so
        /// button1_Click acts on the one the user opened.
        /// </summary>
        private void expLogin_Expanded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.expRegister.IsExpanded = false;
        }

        private void expRegister_Expanded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.expLogin.IsExpanded = false;
        }

        private void textBlock5_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string email = this.txtLoginEmail.Text;

            // Any non-empty text is sent without the email format check. The confirmation box
            // appears once ResetPassword returns; no result from it is examined.
            if (email!=null && email.Length>0)
            {
                Cloud.OptimusCloud.ResetPassword(email);
                System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.CloudPasswordReset,
                      Goldfish.Languages.Language.OptimusCloud, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.EnterEmailAddress,
                      Goldfish.Languages.Language.OptimusCloud, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Question);
            }
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }
    }
}
