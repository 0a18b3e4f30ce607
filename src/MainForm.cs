/*
 * Shows a camera preview in the black panel of a top-most window and offers camera, format and
 * picture effects in a context menu that is rebuilt each time it opens. VideoDevice draws into the
 * panel. StartPreview records the camera and format in use only once the device has started them,
 * and the formats it returns fill the Format submenu. A left drag over the video shows a selection
 * and, on release, adds a crop effect. Camera, format and effects are read from the user settings
 * on load and written back to them on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FloatingCamera.Properties;

namespace FloatingCamera
{
    public class MainForm : Form
    {
        private Panel _panel = new Panel();
        private ContextMenuStrip _menu = new ContextMenuStrip();
        private VideoDevice _videoDevice;

        // camera and format in use, and the formats the camera offers
        private string _videoDeviceName;
        private VideoProperties _videoProperties;
        /// <summary>
        /// Starts empty, so the Format submenu has no entries until a preview has started.
        /// </summary>
        private List<VideoProperties> _videoFormats = new List<VideoProperties>();

        // where a left drag began, as a fraction of the video rectangle; null while no drag goes on
        private PointF? _dragStart;

        public MainForm()
        {
            Text = "FloatingCamera";
            TopMost = true;
            ClientSize = new Size(320, 240);

            _panel.Dock = DockStyle.Fill;
            _panel.BackColor = Color.Black;
            _panel.ContextMenuStrip = _menu;
            _panel.MouseDown += new MouseEventHandler(_panel_MouseDown);
            _panel.MouseMove += new MouseEventHandler(_panel_MouseMove);
            _panel.MouseUp += new MouseEventHandler(_panel_MouseUp);
            _menu.Opening += new CancelEventHandler(_menu_Opening);
            Controls.Add(_panel);

            _videoDevice = new VideoDevice(_panel);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // camera, format and effects of the last time, if any
            Settings settings = Settings.Default;
            // Effects are replaced only when some were saved; a null setting leaves the device's
            // own list untouched.
            if (settings.Effects != null)
                _videoDevice.Effects = settings.Effects;

            List<string> names = VideoDevice.GetVideoDeviceNames();
            // A saved camera is tried even if it is no longer attached, and StartPreview then
            // shows the error. With none saved, the first listed camera starts in its default
            // format. With no camera at all, nothing starts.
            if (settings.VideoDeviceName != null)
                StartPreview(settings.VideoDeviceName, settings.VideoProperties);
            else if (names.Count > 0)
                StartPreview(names[0], null);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _videoDevice.CloseInterfaces();

            Settings.Default.VideoDeviceName = _videoDeviceName;
            Settings.Default.VideoProperties = _videoProperties;
            Settings.Default.Effects = _videoDevice.Effects;
            Settings.Default.Save();

            base.OnFormClosed(e);
        }

        private void StartPreview(string videoDeviceName, VideoProperties videoProperties)
        {
            try
            {
                _videoFormats = _videoDevice.StartPreview(videoDeviceName, videoProperties);
                // Sorting puts the smaller size first and then the lower frame rate, which is the
                // order of the Format submenu.
                _videoFormats.Sort();
                // The fields change only after StartPreview has returned; if it throws, the
                // previous camera and format stay recorded and only the message appears.
                _videoDeviceName = videoDeviceName;
                // With no format asked for, the format the device marks Selected is recorded; Find
                // gives null if none is marked.
                _videoProperties = videoProperties ?? _videoFormats.Find(vp => vp.Selected);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void _menu_Opening(object sender, CancelEventArgs e)
        {
            _menu.Items.Clear();

            ToolStripMenuItem cameras = new ToolStripMenuItem("Camera");
            foreach (string name in VideoDevice.GetVideoDeviceNames())
            {
                // The foreach variable is new on each pass, so each delegate restarts its own
                // camera, in that camera's default format.
                AddMenuItem(cameras.DropDownItems, name, delegate { StartPreview(name, null); }).Checked = name == _videoDeviceName;
            }

            ToolStripMenuItem formats = new ToolStripMenuItem("Format");
            foreach (VideoProperties vp in _videoFormats)
            {
                // A format built from 640, 480 and 333333 prints as "640 x 480, 30 fps", because
                // the rate is rounded to a whole number.
                string text = string.Format("{0} x {1}, {2:0} fps", vp.Width, vp.Height, vp.Framerate);
                // The check uses Equals, which ignores Selected, so a format saved with Selected
                // set still matches its entry in the list.
                AddMenuItem(formats.DropDownItems, text, delegate { StartPreview(_videoDeviceName, vp); }).Checked = vp.Equals(_videoProperties);
            }

            _menu.Items.Add(cameras);
            _menu.Items.Add(formats);
            AddMenuItem(_menu.Items, "Rotate right", delegate { _videoDevice.AddEffect(new RotateRightEffect()); });
            AddMenuItem(_menu.Items, "Flip horizontally", delegate { _videoDevice.AddEffect(new InvertHorizontalEffect()); });
            AddMenuItem(_menu.Items, "Flip vertically", delegate { _videoDevice.AddEffect(new InvertVerticalEffect()); });
            AddMenuItem(_menu.Items, "Undo", delegate { _videoDevice.UndoEffects(); });
            AddMenuItem(_menu.Items, "Reset", delegate { _videoDevice.ResetEffects(); });
            AddMenuItem(_menu.Items, "Readme", delegate { MessageBox.Show(Properties.Resources.readme, Text); });

            // the menu was empty when it began to open, which cancels the opening unless told otherwise
            e.Cancel = false;
        }

        private static ToolStripMenuItem AddMenuItem(ToolStripItemCollection items, string text, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text, null, onClick);
            items.Add(item);
            return item;
        }

        // the mouse position as a fraction of the video rectangle, measured from its top-left corner
        private PointF ToVideoFraction(Point location)
        {
            // Fractions fall below 0 or above 1 outside the picture. With the video rectangle at
            // (0, 30, 320, 180), a click at (160, 120) gives (0.5, 0.5).
            Rectangle video = _videoDevice.GetVideoRectangle();
            return new PointF((float)(location.X - video.X) / video.Width, (float)(location.Y - video.Y) / video.Height);
        }

        void _panel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                _dragStart = ToVideoFraction(e.Location);
        }

        void _panel_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStart == null)
                return;

            PointF start = _dragStart.Value, end = ToVideoFraction(e.Location);
            _videoDevice.SetSelectionRectangle(new RectangleF(start.X, start.Y, end.X - start.X, end.Y - start.Y));
        }

        void _panel_MouseUp(object sender, MouseEventArgs e)
        {
            if (_dragStart == null)
                return;

            // made positive, since a drag may go up or left
            PointF start = _dragStart.Value, end = ToVideoFraction(e.Location);
            // A drag from (0.8, 0.6) to (0.2, 0.1) gives left 0.2, top 0.1, width 0.6 and height
            // 0.5.
            RectangleF crop = RectangleF.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
            // A click without movement, or a drag along one line, has zero width or height and
            // adds no crop.
            if (!crop.IsEmpty)
                _videoDevice.AddEffect(new CropEffect(crop.X, crop.Y, crop.Width, crop.Height));

            _videoDevice.SetSelectionRectangle(RectangleF.Empty);
            _dragStart = null;
        }
    }
}
