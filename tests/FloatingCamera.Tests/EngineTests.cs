/*
 * Drives VideoDevice against the simulated cameras in a 320 x 240 panel. It checks the letterboxed
 * video rectangle, then feeds hand-made RGB24 frames through the device's BufferCB and follows a
 * red quarter through each effect. Other tests check CropEffect on a bitmap directly, the ordering
 * and equality of VideoProperties, and an encrypt-decrypt round trip. The helpers turn picture
 * quarters into buffer offsets, since frame rows run bottom-up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

// VideoDevice keeps its graph in a static field, so tests that start previews must not overlap
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FloatingCamera.Tests
{
    public class EngineTests
    {
        private static VideoDevice StartFirstCamera(out List<VideoProperties> formats)
        {
            // The 320 x 240 panel fixes every video rectangle asserted below.
            VideoDevice device = new VideoDevice(new Panel { Size = new Size(320, 240) });
            formats = device.StartPreview(VideoDevice.GetVideoDeviceNames()[0], null);
            return device;
        }

        [Fact]
        public void StartsACameraInItsFormatOrInTheOneAskedFor()
        {
            Assert.Equal(2, VideoDevice.GetVideoDeviceNames().Count);
            List<VideoProperties> formats;
            VideoDevice device = StartFirstCamera(out formats);
            try
            {
                Assert.Single(formats, vp => vp.Selected);
                // The first camera defaults to 640 x 480, which has the panel's shape and so fills
                // it.
                Assert.Equal(new Rectangle(0, 0, 320, 240), device.GetVideoRectangle());

                // Of the first camera's formats, only 1280 x 720 has the 16:9 shape.
                VideoProperties wide = formats.Find(vp => vp.Width * 9 == vp.Height * 16);
                device.StartPreview(VideoDevice.GetVideoDeviceNames()[0], wide);
                // Scaled to the panel's width of 320, 1280 x 720 is 180 high and is centred with
                // (240 - 180) / 2 = 30 above it.
                Assert.Equal(new Rectangle(0, 30, 320, 180), device.GetVideoRectangle());
            }
            finally
            {
                device.CloseInterfaces();
            }

            // the graph is released: effects wait for the next start
            device.AddEffect(new RotateRightEffect());
            Assert.Empty(device.Effects);
        }

        [Fact]
        public void AnUnknownCameraIsNotFound()
        {
            VideoDevice device = new VideoDevice(new Panel());
            // Assert.Throws demands exactly Exception, so a derived exception type would fail this
            // test.
            Exception ex = Assert.Throws<Exception>(() => device.StartPreview("Unplugged Camera", null));
            Assert.Equal("Device not found", ex.Message);
        }

        // a frame as DirectShow gives it, rows bottom-up: red where the picture's bottom-left quarter is, black elsewhere
        private static byte[] Frame(int width, int height)
        {
            byte[] pixels = new byte[width * height * 3];
            for (int row = 0; row < height / 2; row++)
                for (int x = 0; x < width / 2; x++)
                    pixels[(row * width + x) * 3 + 2] = 255;
            return pixels;
        }

        private static byte[] BufferCB(VideoDevice device, byte[] pixels)
        {
            IntPtr buffer = Marshal.AllocCoTaskMem(pixels.Length);
            Marshal.Copy(pixels, 0, buffer, pixels.Length);
            device.BufferCB(0, buffer, pixels.Length);
            byte[] result = new byte[pixels.Length];
            Marshal.Copy(buffer, result, 0, result.Length);
            Marshal.FreeCoTaskMem(buffer);
            return result;
        }

        // the colour, as red, green and blue, at the centre of a quarter of the picture counted from its top-left
        private static int[] Quarter(byte[] pixels, int width, int height, int column, int row)
        {
            // For 640 x 480, column 0 and row 1, this is picture point (160, 360) and buffer row
            // 479 - 360 = 119, so the index is (119 * 640 + 160) * 3. The three bytes are read
            // back in reverse so that red comes first.
            int i = ((height - 1 - (height / 4 + row * height / 2)) * width + width / 4 + column * width / 2) * 3;
            return new int[] { pixels[i + 2], pixels[i + 1], pixels[i] };
        }

        /// <summary>
        /// A crop of 0.0001 of a 640-wide frame is 0.064 pixels, which rounds to none. Seen keeps
        /// the last frame handed to the crop.
        /// </summary>
        private class SeenCrop : CropEffect
        {
            public Bitmap Seen;

            public SeenCrop()
                : base(0.5f, 0.5f, 0.0001f, 0.0001f)
            { }

            public override Bitmap ProcessFrame(Bitmap frame)
            {
                Seen = frame;
                return base.ProcessFrame(frame);
            }
        }

        [Fact]
        public void EffectsApplyToEveryFrame()
        {
            List<VideoProperties> formats;
            VideoDevice device = StartFirstCamera(out formats);
            try
            {
                int[] red = { 255, 0, 0 }, black = { 0, 0, 0 };
                byte[] frame = Frame(640, 480);
                // Unchanged, the red sits in the picture's bottom-left quarter.
                Assert.Equal(red, Quarter(BufferCB(device, frame), 640, 480, 0, 1));

                device.AddEffect(new InvertHorizontalEffect());
                // A horizontal flip moves the red to the bottom-right quarter.
                Assert.Equal(red, Quarter(BufferCB(device, frame), 640, 480, 1, 1));
                device.UndoEffects();
                Assert.Empty(device.Effects);

                device.AddEffect(new InvertVerticalEffect());
                // A vertical flip moves the red to the top-left quarter, and a right rotation
                // after that moves it to the top-right.
                Assert.Equal(red, Quarter(BufferCB(device, frame), 640, 480, 0, 0));
                device.AddEffect(new RotateRightEffect());
                // Rotated, the picture is 480 x 640. Fitted to a height of 240 it is 180 wide,
                // with (320 - 180) / 2 = 70 to its left.
                Assert.Equal(new Rectangle(70, 0, 180, 240), device.GetVideoRectangle());
                Assert.Equal(red, Quarter(BufferCB(device, frame), 640, 480, 1, 0));

                device.ResetEffects();
                Assert.Empty(device.Effects);
                Assert.Equal(new Rectangle(0, 0, 320, 240), device.GetVideoRectangle());

                // Running from the centre with a negative size, the selection covers the top-left
                // quarter. Only that quarter is drawn over, so it is no longer black, while the
                // other quarters keep their colour.
                device.SetSelectionRectangle(new RectangleF(0.5f, 0.5f, -0.5f, -0.5f));
                byte[] shaded = BufferCB(device, frame);
                Assert.NotEqual(black, Quarter(shaded, 640, 480, 0, 0));
                Assert.Equal(black, Quarter(shaded, 640, 480, 1, 0));
                Assert.Equal(red, Quarter(shaded, 640, 480, 0, 1));

                // a crop that rounds to no pixel fails, and the frames it was given are released all the same
                SeenCrop crop = new SeenCrop();
                device.AddEffect(crop);
                // Reading Width on a disposed Bitmap throws ArgumentException, which is how the
                // test sees that the frame given to the crop was released.
                Assert.Throws<ArgumentException>(() => crop.Seen.Width);
                BufferCB(device, frame);
                Assert.Throws<ArgumentException>(() => crop.Seen.Width);
            }
            finally
            {
                device.CloseInterfaces();
            }
        }

        [Fact]
        public void CropEffectCountsItsYFromTheBottomRow()
        {
            // a bitmap of a frame is upside down, so the picture's top-left quarter is the bitmap's bottom-left one
            Bitmap frame = new Bitmap(4, 4);
            frame.SetPixel(0, 3, Color.Red);
            frame.SetPixel(0, 0, Color.Blue);

            Bitmap cropped = new CropEffect(0, 0, 0.5f, 0.5f).ProcessFrame(frame);
            Assert.Equal(new Size(2, 2), cropped.Size);
            // Bitmap row 3 is the picture's top row, so the red pixel at (0, 3) lands at (0, 1) of
            // the 2 x 2 crop, and the blue pixel at (0, 0) is cut off.
            Assert.Equal(Color.Red.ToArgb(), cropped.GetPixel(0, 1).ToArgb());
        }

        [Fact]
        public void FormatsSortBySizeThenFrameRateAndEqualWhateverIsSelected()
        {
            List<VideoProperties> formats = new List<VideoProperties>
            {
                new VideoProperties(1280, 720, 333333), new VideoProperties(640, 480, 333333),
                new VideoProperties(640, 480, 666666), new VideoProperties(640, 360, 333333)
            };
            formats.Sort();
            // The smaller size comes first, so 640 x 360 precedes 640 x 480. At equal size, 666666
            // ticks per frame (15 fps) precedes 333333 (30 fps).
            Assert.Equal(new[] { "640x360@30", "640x480@15", "640x480@30", "1280x720@30" },
                formats.ConvertAll(vp => string.Format("{0}x{1}@{2:0}", vp.Width, vp.Height, vp.Framerate)));

            VideoProperties selected = new VideoProperties(640, 480, 333333) { Selected = true };
            // Equality ignores Selected but still compares the frame rate.
            Assert.True(selected.Equals(formats[2]));
            Assert.False(selected.Equals(formats[1]));
        }

        [Fact]
        public void EncryptedTextDecryptsToTheSameText()
        {
            Assert.Equal("Simulated Camera 1", Encryption.DecryptText(Encryption.EncryptText("Simulated Camera 1")));
        }
    }
}
