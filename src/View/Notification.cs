/*
 * Drives the notification window's slide and lifetime. OnLoad places the window just below the
 * working area and computes its target top from the number of notifications already open, then
 * adds it to the shared list. OnShown starts a 15 ms slide timer that lifts the window 8 px per
 * tick, and a close timer when a duration is given. A given progress drives the bar, and AutoClose
 * ends the window from any thread, even before it is shown. OnFormClosed removes the window from
 * the list, unsubscribes from progress and disposes both timers. Targets are computed only at
 * load, so open windows keep their place when another closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EvdeZa.Util;

namespace EvdeZa.View
{
    public enum AnimationMethod
    {
        Slide
    }

    public enum AnimationDirection
    {
        Up
    }

    /// <summary>
    /// Small topmost window that slides up at the bottom right of the working area. It follows a
    /// progress where one is given and closes itself after the duration where one is given.
    /// </summary>
    public class Notification : Form
    {
        // Open notifications stack upwards instead of covering each other.
        private static readonly List<Notification> _shown = new List<Notification>();
        private readonly Progress<int> _progress;
        private readonly int? _duration;
        private readonly Label lblText;
        private readonly ProgressBar progressBar;
        /// <summary>
        /// These are WinForms timers, so their ticks run on the UI thread and can move or close the
        /// form directly.
        /// </summary>
        private readonly Timer _slideTimer = new Timer { Interval = 15 };
        private readonly Timer _closeTimer = new Timer();
        /// <summary>
        /// volatile because AutoClose may set it from another thread while OnShown reads it on the
        /// UI thread.
        /// </summary>
        private volatile bool _closeRequested;
        /// <summary>
        /// Set in OnLoad; the slide stops once Top reaches this value.
        /// </summary>
        private int _targetTop;

        /// <summary>
        /// No progress bar, and the window closes after 3 seconds.
        /// </summary>
        public Notification(string text) : this(text, null, 3, AnimationMethod.Slide, AnimationDirection.Up)
        {
        }

        public Notification(string text, Progress<int> progress, int? duration, AnimationMethod method, AnimationDirection direction)
        {
            _progress = progress;
            _duration = duration;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.BackColor = Color.White;
            this.Padding = new Padding(10);
            this.Size = new Size(300, 90);
            this.lblText = new Label { Dock = DockStyle.Fill, Text = text, TextAlign = ContentAlignment.MiddleLeft };
            this.Controls.Add(this.lblText);
            // The bar exists only when a progress is given; otherwise progressBar stays null and
            // ProgressChanged is never subscribed.
            if (progress != null)
            {
                this.progressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 16 };
                this.Controls.Add(this.progressBar);
                progress.ProgressChanged += Progress_ProgressChanged;
            }
            _slideTimer.Tick += SlideTimer_Tick;
            _closeTimer.Tick += (s, e) => Close();
        }

        /// <summary>
        /// The window shows without taking focus from the active one.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// Closes the window from any thread; does nothing once it is closed.
        /// </summary>
        public void AutoClose()
        {
            // A window not yet shown reads the flag when it is shown.
            _closeRequested = true;
            try
            {
                // BeginInvoke needs a window handle. With no handle yet, the flag set above does
                // the closing in OnShown.
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed)
                        {
                            Close();
                        }
                    }));
                }
            }
            catch (InvalidOperationException)
            {
                // Closed meanwhile.
            }
        }

        private void Progress_ProgressChanged(object sender, int e)
        {
            if (!IsDisposed)
            {
                // Reported values are clamped to the bar's range, so 120 shows as 100 and -5 as 0.
                this.InvokeIfRequired(() => progressBar.Value = Math.Max(0, Math.Min(100, e)));
            }
        }

        private void SlideTimer_Tick(object sender, EventArgs e)
        {
            // Math.Max stops the last step exactly at the target. From 1040 to a target of 940,
            // for example, ticks give 1032, 1024, … 944, then 940 instead of 936.
            this.Top = Math.Max(_targetTop, this.Top - 8);
            if (this.Top == _targetTop)
            {
                _slideTimer.Stop();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            // Each slot is the height plus a 10 px gap. With a working-area bottom of 1040, a
            // height of 90 and two notifications open, the target is 1040 - 100 × 3 = 740.
            _targetTop = area.Bottom - (this.Height + 10) * (_shown.Count + 1);
            _shown.Add(this);
            // The window starts at the right edge with a 10 px margin, with its top at the working
            // area's bottom so it rises into view.
            this.Location = new Point(area.Right - this.Width - 10, area.Bottom);
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_closeRequested)
            {
                // AutoClose was called before the window was shown, so it closes without sliding.
                Close();
                return;
            }
            _slideTimer.Start();
            if (_duration.HasValue)
            {
                // The duration is in seconds; zero or a negative value becomes 1 ms, because a
                // timer interval must be positive.
                _closeTimer.Interval = Math.Max(1, _duration.Value * 1000);
                _closeTimer.Start();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no border style, this one-pixel frame outlines the window.
            e.Graphics.DrawRectangle(SystemPens.ActiveBorder, 0, 0, this.Width - 1, this.Height - 1);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Only windows that load later see the shorter list; open ones keep their target.
            _shown.Remove(this);
            if (_progress != null)
            {
                _progress.ProgressChanged -= Progress_ProgressChanged;
            }
            _slideTimer.Dispose();
            _closeTimer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
