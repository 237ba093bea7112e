// Stand-in for the Guna.UI2.WinForms control library, which no registry here serves.
// Each control is the Windows Forms control that does its work, with only the members
// that NortaLix's windows use.
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Guna.UI2.WinForms
{
    public class Guna2Panel : Panel
    {
    }

    public class Guna2Button : Button
    {
        public Color FillColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public int BorderRadius { get; set; }
    }

    public class Guna2ProgressBar : ProgressBar
    {
    }

    public class Guna2ComboBox : ComboBox
    {
    }

    public class Guna2HtmlLabel : Label
    {
        public Guna2HtmlLabel()
        {
            AutoSize = true;
        }

        public ContentAlignment TextAlignment
        {
            get { return TextAlign; }
            set { TextAlign = value; }
        }

        // The text is HTML: each run of white space, line breaks included, shows as one space.
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = Regex.Replace(value ?? "", @"\s+", " "); }
        }
    }
}
