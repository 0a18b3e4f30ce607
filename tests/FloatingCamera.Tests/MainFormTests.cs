/*
 * Tests drive the main window as a user would and then check what it leaves in the saved settings.
 * A reflection helper raises the panel's protected mouse handlers directly. The test clears the
 * stored camera, properties and effects, opens the context menu, drags a crop, clicks, and picks a
 * rotation. After the form closes, it expects one crop and one rotation in the effect list and the
 * first camera as the stored device.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FloatingCamera.Properties;
using Xunit;

namespace FloatingCamera.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Looks up the named protected handler on Control and invokes it with a single left-button
        /// press at (x, y), so no real mouse input is needed.
        /// </summary>
        private static void Mouse(Control control, string handler, int x, int y)
        {
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void TheMenuAndADragChangeThePicture()
        {
            // nothing saved: the first camera in its own format
            Settings.Default.VideoDeviceName = null;
            Settings.Default.VideoProperties = null;
            Settings.Default.Effects = null;

            MainForm form = new MainForm();
            form.Show();
            Control panel = form.Controls[0];
            ContextMenuStrip menu = panel.ContextMenuStrip;
            menu.Show(panel, Point.Empty);
            // The first menu item's drop-down holds one entry per camera, in the order the device
            // list returns them; indexing cameras[1] needs at least two cameras.
            ToolStripMenuItem[] cameras = ((ToolStripMenuItem)menu.Items[0]).DropDownItems.Cast<ToolStripMenuItem>().ToArray();
            Assert.Equal(VideoDevice.GetVideoDeviceNames(), cameras.Select(item => item.Text));
            Assert.True(cameras[0].Checked);
            Assert.False(cameras[1].Checked);

            // a drag up and left from the picture's centre, then a click
            Mouse(panel, "OnMouseDown", 160, 120);
            // If the picture is 320 by 240, the drag from (160,120) to (80,60) spans 80 by 60
            // pixels from (80,60), a quarter on each axis, matching the asserted crop.
            Mouse(panel, "OnMouseMove", 100, 90);
            Mouse(panel, "OnMouseUp", 80, 60);
            // A press and release at one point must add no effect, since only two are expected.
            Mouse(panel, "OnMouseDown", 200, 200);
            Mouse(panel, "OnMouseUp", 200, 200);
            menu.Items.Cast<ToolStripItem>().First(item => item.Text == "Rotate right").PerformClick();
            menu.Close();
            form.Close();

            // Settings are read only after the form closes.
            List<VideoEffect> effects = Settings.Default.Effects;
            Assert.Equal(2, effects.Count);
            Assert.Equal(new RectangleF(0.25f, 0.25f, 0.25f, 0.25f), ((CropEffect)effects[0]).CropRect);
            Assert.IsType<RotateRightEffect>(effects[1]);
            Assert.Equal(cameras[0].Text, Settings.Default.VideoDeviceName);
        }
    }
}
