#nullable enable
using System.Windows.Forms;

using Brisaria.SmartCards;

namespace DravaVex.UserControls
{
    /// <summary>
    /// Represents a Windows form.
    /// </summary>
    public class Window : UserControl, IWindow
    {
        /// <summary>
        /// Protected, so only derived views can be constructed.
        /// </summary>
        protected Window()
        {
            InitializeComponent();
            // Fill makes each view occupy its host's entire client area, overriding any docking
            // from designer setup.
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Called when the form is opened.
        /// </summary>
        /// <param name="cardReader"> The card reader for the form. </param>
        /// <param name="card"> The card for the form. </param>
        /// <param name="closeCallback"> The callback to invoke when the form is closed. </param>
        public virtual void Open(ZCardReader cardReader, ZCard card, CloseDelegate closeCallback) { }

        /// <summary>
        /// Called when the form is closed.
        /// </summary>
        public virtual void Close() { }

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // Window
            //
            BackColor = System.Drawing.Color.White;
            Name = "Control";
            ResumeLayout(false);

        }
    }
}
