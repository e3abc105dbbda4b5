/*
 * Window class whose constructor only runs the designer-generated component setup.
 */
using System.Windows.Forms;

namespace BridaLio
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
