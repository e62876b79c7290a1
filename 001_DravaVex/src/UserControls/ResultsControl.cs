/*
 * An outcome screen with an image, a bold title and a description, all set by the caller through
 * the properties, and an OK button that reports CloseType through the callback that Open stored.
 */
using System.Drawing;
using System.Windows.Forms;
using Brisaria.SmartCards;

namespace DravaVex.UserControls
{
    /// <summary>
    /// Shows an operation's outcome; its button closes it with CloseType.
    /// </summary>
    public sealed class ResultsControl : Window
    {
        #region Private Fields

        /// <summary>
        /// Set by Open and called by the OK click, so Open must run before OK is clicked.
        /// </summary>
        private CloseDelegate _closeDelegate;

        private PictureBox pictureBox;
        private Label labelTitle;
        private Label labelDescription;
        private Button buttonOk;

        #endregion

        #region Constructors

        public ResultsControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        public string Title
        {
            get { return labelTitle.Text; }
            set { labelTitle.Text = value; }
        }

        public string Description
        {
            get { return labelDescription.Text; }
            set { labelDescription.Text = value; }
        }

        public Image Image
        {
            get { return pictureBox.Image; }
            set { pictureBox.Image = value; }
        }

        /// <summary>
        /// Read when OK is clicked, not when set, so a value set after Open is what the callback
        /// gets; one set before Open is overwritten.
        /// </summary>
        public CloseType CloseType { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// CloseType goes back to Success, since MainForm sets it only on failures.
        /// </summary>
        public override void Open(ZCardReader cardReader, ZCard card, CloseDelegate closeCallback)
        {
            _closeDelegate = closeCallback;
            CloseType = CloseType.Success;
        }

        #endregion

        #region Private Methods

        private void InitializeComponent()
        {
            pictureBox = new PictureBox();
            labelTitle = new Label();
            labelDescription = new Label();
            buttonOk = new Button();
            ((System.ComponentModel.ISupportInitialize)pictureBox).BeginInit();
            SuspendLayout();
            // 
            // pictureBox
            // 
            pictureBox.Anchor = AnchorStyles.None;
            pictureBox.Location = new Point(503, 60);
            pictureBox.Name = "pictureBox";
            pictureBox.Size = new Size(199, 199);
            pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox.TabStop = false;
            // 
            // labelTitle
            // 
            labelTitle.Anchor = AnchorStyles.None;
            labelTitle.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelTitle.Location = new Point(353, 270);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new Size(500, 40);
            labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelDescription
            // 
            labelDescription.Anchor = AnchorStyles.None;
            labelDescription.Location = new Point(353, 315);
            labelDescription.Name = "labelDescription";
            labelDescription.Size = new Size(500, 80);
            labelDescription.TextAlign = ContentAlignment.TopCenter;
            // 
            // buttonOk
            // 
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonOk.Location = new Point(1083, 430);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(118, 55);
            buttonOk.Text = "&OK";
            buttonOk.UseVisualStyleBackColor = true;
            buttonOk.Click += (sender, e) => _closeDelegate(this, new CloseEventArgs(CloseType));
            // 
            // ResultsControl
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pictureBox);
            Controls.Add(labelTitle);
            Controls.Add(labelDescription);
            Controls.Add(buttonOk);
            Name = "ResultsControl";
            Size = new Size(1205, 490);
            ((System.ComponentModel.ISupportInitialize)pictureBox).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
