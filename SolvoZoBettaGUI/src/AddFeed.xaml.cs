/*
 * A dialog that asks for a feed name and RSS feed URL, with localized title, labels and buttons;
 * callers can preset or read both values through the properties, and OK or Cancel sets
 * DialogResult to true or false before closing.
 */
using SolvoZo.GUILibrary;
using System.Windows;using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI
{
    public partial class AddFeed : BasicWindow
    {
        public AddFeed()
        {
            // Must run before the text assignments below, since the labels and buttons exist only
            // after it.
            InitializeComponent();
            this.Title = Goldfish.Languages.Language.AddCustomFeed;
            this.label1.Content = SolvoZo.Squid.Languages.Language.Name;
            this.label2.Content = Goldfish.Languages.Language.RSSFeedURL;
            this.button1.Content = SolvoZo.Squid.Languages.Language.OK;
            this.button2.Content = SolvoZo.Squid.Languages.Language.Cancel;
        }

        /// <summary>
        /// Reads and writes the text box directly, without trimming or checks.
        /// </summary>
        public string FeedName
        {
            get { return this.txtName.Text; }
            set { this.txtName.Text = value; }
        }

        public string FeedUrl
        {
            get { return this.txtUrl.Text; }
            set { this.txtUrl.Text = value; }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // A caller using ShowDialog gets true here and can then read FeedName and FeedUrl.
            this.DialogResult = true;
            this.Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
