/*
 * A white strip 50 pixels high with two centered labels, the reader name in bold above a line with
 * the card's CPLC in hex. Assigning Card builds both strings at once and hands them to SetLabels,
 * which only sets the label texts.
 */
using System.Drawing;
using System.Windows.Forms;
using Brisaria.SmartCards;
using DravaVex.Extensions;

namespace DravaVex.Controls
{
    /// <summary>
    /// Shows the card's reader name and CPLC. Card is set from the worker thread: the card is read
    /// there and the labels are updated on the UI thread.
    /// </summary>
    public class CardInfoPanel : Panel
    {
        #region Private Fields

        private readonly Label labelReader = new Label();
        private readonly Label labelCplc = new Label();
        private ZCard _card;

        #endregion

        #region Constructors

        public CardInfoPanel()
        {
            labelReader.Dock = DockStyle.Top;
            labelReader.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelReader.Name = "labelReader";
            labelReader.TextAlign = ContentAlignment.MiddleCenter;
            labelCplc.Dock = DockStyle.Top;
            labelCplc.Name = "labelCplc";
            labelCplc.TextAlign = ContentAlignment.MiddleCenter;
            // Docked controls are laid out from the last one added, so adding labelReader second
            // puts it at the top, above labelCplc.
            Controls.Add(labelCplc);
            Controls.Add(labelReader);
            BackColor = Color.White;
            Height = 50;
        }

        #endregion

        #region Properties

        public ZCard Card
        {
            get { return _card; }
            set
            {
                _card = value;
                // A null card, or a card without a reader, leaves the reader label empty.
                string reader = value?.CardReader?.Name ?? "";
                // Only a ZGpCard gets a CPLC line; any other card, or null, clears it.
                string cplc = value is ZGpCard gpCard ? "CPLC: " + gpCard.GetCplc().Value.ByteArrayToHexString() : "";

                // BeginInvoke queues SetLabels and returns without waiting for the UI thread; the
                // queued call gets only the two finished strings.
                if (InvokeRequired)
                    BeginInvoke(new MethodInvoker(() => SetLabels(reader, cplc)));
                else
                    SetLabels(reader, cplc);
            }
        }

        #endregion

        #region Private Methods

        private void SetLabels(string reader, string cplc)
        {
            labelReader.Text = reader;
            labelCplc.Text = cplc;
        }

        #endregion
    }
}
