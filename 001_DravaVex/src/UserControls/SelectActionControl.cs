/*
 * An action screen with three action buttons in a centered row and a Back button. Open stores the
 * close callback and shows or hides De-Enroll from the settings each time it runs. Each action
 * button closes with the Action it was given when it was built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brisaria.SmartCards;
using DravaVex.Settings;

namespace DravaVex.UserControls
{
    /// <summary>
    /// The action menu for the connected card. An action closes it with Success and the chosen
    /// Action; Back closes it with Fail.
    /// </summary>
    public sealed class SelectActionControl : Window
    {
        #region Action Enum

        /// <summary>
        /// Passed in CloseEventArgs to tell the caller which button closed the screen.
        /// </summary>
        public enum Action
        {
            Enroll,
            DeEnroll,
            Authenticate
        }

        #endregion

        #region Private Fields

        private CloseDelegate _closeDelegate;

        private FlowLayoutPanel panel;
        private Button buttonEnroll;
        private Button buttonDeEnroll;
        private Button buttonAuthenticate;
        private Button buttonBack;

        #endregion

        #region Constructors

        public SelectActionControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Public Methods

        public override void Open(ZCardReader cardReader, ZCard card, CloseDelegate closeCallback)
        {
            _closeDelegate = closeCallback;
            // Read again on every Open, so a settings change shows the next time the screen opens.
            buttonDeEnroll.Visible = AppSettings.Instance.HasDeEnroll;
        }

        /// <summary>
        /// SetEnabled does not touch Back, so the screen can still be left while the actions are
        /// off.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            buttonEnroll.Enabled = enabled;
            buttonDeEnroll.Enabled = enabled;
            buttonAuthenticate.Enabled = enabled;
        }

        #endregion

        #region Private Methods

        private void InitializeComponent()
        {
            panel = new FlowLayoutPanel();
            buttonEnroll = CreateButton("buttonEnroll", "&Enroll", Action.Enroll);
            buttonDeEnroll = CreateButton("buttonDeEnroll", "&De-Enroll", Action.DeEnroll);
            buttonAuthenticate = CreateButton("buttonAuthenticate", "&Authenticate", Action.Authenticate);
            buttonBack = new Button();
            panel.SuspendLayout();
            SuspendLayout();
            // 
            // buttonBack
            // 
            buttonBack.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonBack.Location = new Point(4, 430);
            buttonBack.Name = "buttonBack";
            buttonBack.Size = new Size(118, 55);
            buttonBack.Text = "&Back";
            buttonBack.UseVisualStyleBackColor = true;
            buttonBack.Click += (sender, e) => _closeDelegate(this, new CloseEventArgs(CloseType.Fail));
            // 
            // panel
            // 
            panel.Anchor = AnchorStyles.None;
            // The panel grows to its buttons: font scaling shrinks it and them, but not their margins.
            panel.AutoSize = true;
            panel.WrapContents = false;
            panel.Controls.AddRange(new Control[] { buttonEnroll, buttonDeEnroll, buttonAuthenticate });
            panel.Location = new Point(250, 180);
            panel.Name = "panel";
            panel.Size = new Size(705, 130);
            // 
            // SelectActionControl
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panel);
            Controls.Add(buttonBack);
            Name = "SelectActionControl";
            Size = new Size(1205, 490);
            panel.ResumeLayout(false);
            ResumeLayout(false);
        }

        private Button CreateButton(string name, string text, Action action)
        {
            Button button = new Button
            {
                Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0),
                Margin = new Padding(24, 4, 24, 4),
                Name = name,
                Size = new Size(184, 119),
                Text = text,
                UseVisualStyleBackColor = true
            };
            // _closeDelegate is read at click time, so the callback from the latest Open is used
            // even though the buttons are built in the constructor.
            button.Click += (sender, e) => _closeDelegate(this, new CloseEventArgs(CloseType.Success, action));
            return button;
        }

        #endregion
    }
}
