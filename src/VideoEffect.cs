using System;
using System.Linq;
using System.Drawing;
using System.Xml.Serialization;

namespace FloatingCamera
{
    /// <summary>
    /// XmlSerializer needs each derived type listed here to handle VideoEffect members, so a new
    /// effect needs its own entry.
    /// </summary>
    [XmlInclude(typeof(CropEffect))]
    [XmlInclude(typeof(RotateRightEffect))]
    [XmlInclude(typeof(InvertVerticalEffect))]
    [XmlInclude(typeof(InvertHorizontalEffect))]
    public abstract class VideoEffect
    {
        /// <summary>
        /// Returns a new bitmap and leaves disposing the input to the caller.
        /// </summary>
        public abstract Bitmap ProcessFrame(Bitmap frame);

        /// <summary>
        /// Only the type name is kept, so a CropEffect loses its CropRect.
        /// </summary>
        public string Serialize()
        {
            return GetType().Name;
        }

        public static VideoEffect Deserialize(string str)
        {
            // The name must be a type in this namespace with a public parameterless constructor.
            // An unknown name makes Type.GetType return null and CreateInstance throw.
            return (VideoEffect)Activator.CreateInstance(Type.GetType(typeof(VideoEffect).Namespace + "." + str));
        }
    }

    public class RotateRightEffect : VideoEffect
    {
        public override Bitmap ProcessFrame(Bitmap frame)
        {
            Bitmap copy = new Bitmap(frame);
            // Width and height swap; for example, 640x480 becomes 480x640.
            copy.RotateFlip(RotateFlipType.Rotate270FlipNone);
            return copy;
        }
    }

    public class InvertHorizontalEffect : VideoEffect
    {
        public override Bitmap ProcessFrame(Bitmap frame)
        {
            // a clone, since Mono's GDI+ does not flip a bitmap that has been drawn on
            Bitmap copy = (Bitmap)frame.Clone();
            copy.RotateFlip(RotateFlipType.RotateNoneFlipX);
            return copy;
        }
    }

    public class InvertVerticalEffect : VideoEffect
    {
        public override Bitmap ProcessFrame(Bitmap frame)
        {
            // a clone, since Mono's GDI+ does not flip a bitmap that has been drawn on
            Bitmap copy = (Bitmap)frame.Clone();
            // Rotate180FlipX amounts to a vertical flip.
            copy.RotateFlip(RotateFlipType.Rotate180FlipX);
            return copy;
        }
    }

    public class CropEffect : VideoEffect
    {
        /// <summary>
        /// Fractions of the frame size.
        /// </summary>
        public RectangleF CropRect = new RectangleF();
        /// <summary>
        /// Parameterless for XmlSerializer and Deserialize. Its empty rect makes ProcessFrame throw
        /// on a zero-size Bitmap.
        /// </summary>
        public CropEffect()
            : this(0, 0, 0, 0)
        { }

        public CropEffect(float x, float y, float width, float height)
        {
            this.CropRect = new RectangleF(x, y, width, height);
        }

        public override Bitmap ProcessFrame(Bitmap frame)
        {
            Rectangle cropPx = new Rectangle();

            // Example: a 640x480 frame and CropRect (0.25, 0.25, 0.5, 0.5) give 160, 120, 320,
            // 240, then Y = 480 - 120 - 240 = 120.
            cropPx.X = (int)Math.Round(frame.Width * this.CropRect.X);
            cropPx.Y = (int)Math.Round(frame.Height * this.CropRect.Y);
            cropPx.Width = (int)Math.Round(frame.Width * this.CropRect.Width);
            cropPx.Height = (int)Math.Round(frame.Height * this.CropRect.Height);

            // image drawing origin seems to be in the upper left corner, but video is drawn from the bottom left corner, so we need to invert the Y coordinate.
            cropPx.Y = frame.Height - cropPx.Y - cropPx.Height;

            Rectangle dstRect = new Rectangle(0, 0, cropPx.Width, cropPx.Height);
            Bitmap croppedFrame = new Bitmap(dstRect.Width, dstRect.Height);
            Graphics g = Graphics.FromImage(croppedFrame);
            g.DrawImage(frame, dstRect, cropPx, GraphicsUnit.Pixel);
            g.Dispose();

            return croppedFrame;
        }
    }
}
