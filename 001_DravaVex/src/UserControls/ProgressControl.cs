/*
 * Shows a busy screen with a title, a description and either a spinning progress indicator or an
 * animated image, centred in a fixed 500 by 369 cell of a three-by-three table. Open stores the
 * close callback and starts the indicator with empty text, and Close clears the text and stops it.
 * Between the two, callers switch content with the Set overloads: the first two show the
 * indicator, without and with a percentage, and the third hides it and plays an image. Cancel
 * reports through the stored callback.
 */
using Brisaria.SmartCards;
using DravaVex.Controls;
using log4net;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DravaVex.UserControls
{
    public sealed class ProgressControl : Window
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(ProgressControl));

        private System.ComponentModel.IContainer components = null;

        private TableLayoutPanel tableLayoutPanel;
        private Panel panel;
        private Button buttonCancel;
        private Label labelDescription;
        private Label labelTitle;
        private Panel panelBottomRight;
        private ProgressIndicator progressIndicator;
        private PictureBox pictureBoxAnimation;

        /// <summary>
        /// Stored by Open and invoked by the Cancel button, so Open must run before Cancel can be
        /// clicked.
        /// </summary>
        private CloseDelegate _closeDelegate;
        /// <summary>
        /// The image overload of Set resets this animation state and the paint handler advances it;
        /// the index and count only matter when the animation is not looped.
        /// </summary>
        private bool _isAnimationLooped;
        private int _animationFrameIndex;
        private int _animationFrameCount;
        

        public ProgressControl()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tableLayoutPanel = new TableLayoutPanel();
            panel = new Panel();
            progressIndicator = new ProgressIndicator();
            labelDescription = new Label();
            labelTitle = new Label();
            pictureBoxAnimation = new PictureBox();
            panelBottomRight = new Panel();
            buttonCancel = new Button();
            tableLayoutPanel.SuspendLayout();
            panel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBoxAnimation).BeginInit();
            panelBottomRight.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            tableLayoutPanel.ColumnCount = 3;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500F));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tableLayoutPanel.Controls.Add(panel, 1, 1);
            tableLayoutPanel.Controls.Add(panelBottomRight, 2, 2);
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Location = new Point(0, 0);
            tableLayoutPanel.Margin = new Padding(4);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.RowCount = 3;
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 369F));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel.Size = new Size(1205, 604);
            tableLayoutPanel.TabIndex = 5;
            // 
            // panel
            // 
            panel.Controls.Add(progressIndicator);
            panel.Controls.Add(labelDescription);
            panel.Controls.Add(labelTitle);
            panel.Controls.Add(pictureBoxAnimation);
            panel.Dock = DockStyle.Fill;
            panel.Location = new Point(356, 121);
            panel.Margin = new Padding(4);
            panel.Name = "panel";
            panel.Size = new Size(492, 361);
            panel.TabIndex = 0;
            // 
            // progressIndicator
            // 
            progressIndicator.AnimationSpeed = 70;
            progressIndicator.CircleSize = 0.5F;
            progressIndicator.Location = new Point(147, 4);
            progressIndicator.Margin = new Padding(4);
            progressIndicator.Name = "progressIndicator";
            progressIndicator.NumberOfCircles = 10;
            progressIndicator.Percentage = 0F;
            progressIndicator.Size = new Size(199, 199);
            progressIndicator.TabIndex = 4;
            progressIndicator.Text = "progressIndicator";
            // 
            // labelDescription
            // 
            labelDescription.Location = new Point(4, 274);
            labelDescription.Margin = new Padding(4, 0, 4, 0);
            labelDescription.Name = "labelDescription";
            labelDescription.Size = new Size(484, 87);
            labelDescription.TabIndex = 2;
            labelDescription.Text = "DESCRIPTION";
            labelDescription.TextAlign = ContentAlignment.TopCenter;
            // 
            // labelTitle
            // 
            labelTitle.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, 0);
            labelTitle.Location = new Point(4, 202);
            labelTitle.Margin = new Padding(4, 0, 4, 0);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new Size(484, 64);
            labelTitle.TabIndex = 1;
            labelTitle.Text = "TITLE";
            labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pictureBoxAnimation
            // 
            pictureBoxAnimation.Location = new Point(147, 4);
            pictureBoxAnimation.Name = "pictureBoxAnimation";
            pictureBoxAnimation.Size = new Size(199, 199);
            pictureBoxAnimation.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBoxAnimation.TabIndex = 5;
            pictureBoxAnimation.TabStop = false;
            pictureBoxAnimation.Visible = false;
            pictureBoxAnimation.Paint += new PaintEventHandler(pictureBoxAnimation_Paint);
            // 
            // panelBottomRight
            // 
            panelBottomRight.Controls.Add(buttonCancel);
            panelBottomRight.Dock = DockStyle.Fill;
            panelBottomRight.Location = new Point(856, 490);
            panelBottomRight.Margin = new Padding(4);
            panelBottomRight.Name = "panelBottomRight";
            panelBottomRight.Size = new Size(345, 110);
            panelBottomRight.TabIndex = 1;
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            buttonCancel.Image = Properties.Resources.Cancel_16x;
            buttonCancel.Location = new Point(221, 55);
            buttonCancel.Margin = new Padding(4);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(120, 52);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "&Cancel";
            buttonCancel.TextAlign = ContentAlignment.MiddleRight;
            buttonCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new EventHandler(buttonCancel_Click);
            // 
            // ProgressControl
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel);
            Margin = new Padding(4);
            Name = "ProgressControl";
            Size = new Size(1205, 604);
            tableLayoutPanel.ResumeLayout(false);
            panel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pictureBoxAnimation).EndInit();
            panelBottomRight.ResumeLayout(false);
            ResumeLayout(false);
        }

        public override void Open(ZCardReader cardReader, ZCard card, CloseDelegate closeCallback)
        {
            _closeDelegate = closeCallback;

            Set(string.Empty, string.Empty);
            progressIndicator.Start();
        }

        public override void Close()
        {
            Set(string.Empty, string.Empty);
            progressIndicator.Stop();
        }

        public void SetTop(System.Windows.Forms.Control control)
        {
            // Docks the given control across the whole top row; removing it first moves a control
            // that is already in the table to cell (0,0) instead of leaving it at its old cell.
            control.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanel.Controls.Remove(control);
            tableLayoutPanel.Controls.Add(control, 0, 0);
            tableLayoutPanel.SetColumnSpan(control, 3);
        }

        public void Set(string title, string description)
        {
            progressIndicator.ShowPercentage = false;
            // title must not be null, since ToUpper is called on it.
            labelTitle.Text = title.ToUpper();
            labelDescription.Text = description;

            progressIndicator.Visible = true;
            pictureBoxAnimation.Visible = false;
        }

        public void Set(string title, string description, float progress)
        {
            progressIndicator.ShowPercentage = true;
            progressIndicator.Percentage = progress;
            labelTitle.Text = title.ToUpper();
            labelDescription.Text = description;

            progressIndicator.Visible = true;
            pictureBoxAnimation.Visible = false;
        }

        public void Set(string title, string description, Image image, bool isLooped, int maxFrames = 0)
        {
            labelTitle.Text = title.ToUpper();
            labelDescription.Text = description;

            pictureBoxAnimation.Image = null; //to release animation obj
            pictureBoxAnimation.Enabled = true;

            _isAnimationLooped = isLooped;

            if (!_isAnimationLooped)
            {
                _animationFrameIndex = 0;

                if (maxFrames != 0)
                    _animationFrameCount = maxFrames;
                else
                {
                    // When maxFrames is 0, the count comes from the image's first frame dimension,
                    // minus one and clamped at 0. A 10-frame GIF gives 9, and a single-frame image
                    // gives 0, which stops at the first paint.
                    var dimension = new System.Drawing.Imaging.FrameDimension(image.FrameDimensionsList[0]);

                    _animationFrameCount = image.GetFrameCount(dimension) - 1;
                    _animationFrameCount = (_animationFrameCount < 0) ? 0 : _animationFrameCount;
                }
            }
            
            pictureBoxAnimation.Image = image;
            progressIndicator.Visible = false;
            pictureBoxAnimation.Visible = true;
        }

        private void pictureBoxAnimation_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            if (pictureBoxAnimation.Image != null)
            {
                if (!_isAnimationLooped)
                {
                    // This counts paint events, not frames: with a count of 9, paints one to nine
                    // raise the index to 9, and the tenth disables the PictureBox, which stops its
                    // GIF animation.
                    if (_animationFrameIndex >= _animationFrameCount)
                        pictureBoxAnimation.Enabled = false;
                    else
                    {
                        if (!pictureBoxAnimation.Enabled)
                            pictureBoxAnimation.Enabled = true;

                        _animationFrameIndex++;
                    }
                }
            }
        }

        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            _closeDelegate(this, new CloseEventArgs(CloseType.Success));
        }
    }
}
