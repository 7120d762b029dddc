/*
 * Small fixed dialog titled Importing..., holding only a marquee progress bar.
 */
using System.Windows.Forms;

namespace evvaTix
{
    public partial class progress : Form
    {
        public progress()
        {
            InitializeComponent();
        }
    }
}
