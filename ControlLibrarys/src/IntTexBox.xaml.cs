/*
 * Hosts a text box that, after each key release, is reset to a settable default, initially "0",
 * whenever its text no longer parses as an integer.
 */
using System.Windows.Controls;

namespace ControlLibrarys
{
    /// <summary>
    /// IntTexBox.xaml 的互動邏輯
    /// </summary>
    public partial class IntTexBox : UserControl
    {
        private string defaulttext = "0";

        public IntTexBox()
        {
            InitializeComponent();
        }

        public string defaultText
        {
            set { defaulttext = value; }
            get { return defaulttext; }
        }

        private void textBox1_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                int.Parse(textBox1.Text);
            }
            catch
            {
                // Empty text, letters such as "12a", or values outside int range such as
                // "99999999999" all reach here.
                textBox1.Text = defaultText;
            }
        }
    }
}
