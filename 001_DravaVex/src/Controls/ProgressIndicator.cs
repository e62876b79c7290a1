/*
 * A spinner drawn as a ring of circles. A Windows Forms timer, run by Start and Stop, moves the
 * highlight one circle per tick and invalidates. OnPaint then draws the ring sized to the smaller
 * side of the client area. The property setters also invalidate, so a change shows on the next
 * paint, and the timer is disposed with the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DravaVex.Controls
{
    /// <summary>
    /// A ring of circles, one highlighted and moving on every AnimationSpeed ms between Start and
    /// Stop; with ShowPercentage the percentage is drawn in the middle.
    /// </summary>
    public class ProgressIndicator : Control
    {
        #region Private Fields

        private readonly Timer _timer = new Timer();
        private int _position;
        private int _numberOfCircles = 8;
        private float _circleSize = 1F;
        private float _percentage;
        private bool _showPercentage;

        #endregion

        #region Constructors

        public ProgressIndicator()
        {
            // Double buffering keeps the repaint on every tick from flickering, and ResizeRedraw
            // repaints on resize because the ring's layout depends on the size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            ForeColor = Color.DarkGray;
            _timer.Interval = 100;
            _timer.Tick += (sender, e) =>
            {
                // Wraps at the end of the ring: with 8 circles, position 7 goes to 0. If
                // NumberOfCircles drops below the position, no circle is lit until the next tick
                // brings it back in range.
                _position = (_position + 1) % _numberOfCircles;
                Invalidate();
            };
        }

        #endregion

        #region Properties

        public int NumberOfCircles
        {
            get { return _numberOfCircles; }
            set
            {
                // At least one circle, so the modulo in the tick and the divisions in OnPaint
                // never use zero.
                _numberOfCircles = Math.Max(1, value);
                Invalidate();
            }
        }

        public int AnimationSpeed
        {
            get { return _timer.Interval; }
            set { _timer.Interval = value; }
        }

        /// <summary>
        /// A circle's size relative to its place on the ring, where 1 makes neighbours touch.
        /// </summary>
        public float CircleSize
        {
            get { return _circleSize; }
            set
            {
                _circleSize = value;
                Invalidate();
            }
        }

        public float Percentage
        {
            get { return _percentage; }
            set
            {
                _percentage = value;
                Invalidate();
            }
        }

        public bool ShowPercentage
        {
            get { return _showPercentage; }
            set
            {
                _showPercentage = value;
                Invalidate();
            }
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            _timer.Start();
        }

        /// <summary>
        /// Stopping leaves the highlight where it is, and Start resumes from there.
        /// </summary>
        public void Stop()
        {
            _timer.Stop();
        }

        #endregion

        #region Protected Methods

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            float size = Math.Min(ClientSize.Width, ClientSize.Height);
            // Each circle gets an equal share of the ring through the centers, whose length is
            // π·(size − place); solving place·N = π·(size − place) gives this. With size 100 and 8
            // circles, place ≈ 314.2 / 11.14 ≈ 28.2.
            float place = (float)(Math.PI * size / (_numberOfCircles + Math.PI));
            float diameter = place * _circleSize;
            // Keeps the outer edges inside the square: radius ≈ (100 − 28.2) / 2 ≈ 35.9, and 35.9
            // + 14.1 = 50, half of size.
            float radius = (size - place) / 2;
            PointF center = new PointF(ClientSize.Width / 2F, ClientSize.Height / 2F);

            for (int i = 0; i < _numberOfCircles; i++)
            {
                // Minus π/2 puts circle 0 at the top; since screen y grows downward, the index
                // runs clockwise.
                double angle = 2 * Math.PI * i / _numberOfCircles - Math.PI / 2;
                float x = center.X + radius * (float)Math.Cos(angle) - diameter / 2;
                float y = center.Y + radius * (float)Math.Sin(angle) - diameter / 2;
                // The lit circle is full ForeColor, and the rest use the same color at alpha 64 of
                // 255.
                using (Brush brush = new SolidBrush(i == _position ? ForeColor : Color.FromArgb(64, ForeColor)))
                    e.Graphics.FillEllipse(brush, x, y, diameter, diameter);
            }

            if (_showPercentage)
            {
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (Brush brush = new SolidBrush(ForeColor))
                    e.Graphics.DrawString($"{_percentage:0}%", Font, brush, center, format);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }

        #endregion
    }
}
