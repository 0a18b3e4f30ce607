// Stand-in for the DirectShowLib wrapper together with Windows' DirectShow runtime, its capture
// devices and its video renderer, which these machines lack. It holds only the types and members
// that src/VideoDevice.cs uses: two simulated cameras whose capture filter makes a computed, moving
// picture in the format in use, and a filter graph that hands each RGB24 frame to the sample
// grabber's callback, then draws it into the owner control as the video renderer would.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DirectShowLib
{
    public interface IBaseFilter { }
    public interface IPin { }
    public interface IMediaPosition { }
    public interface IMediaSample { }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter filter, string name);
        int RemoveFilter(IBaseFilter filter);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IBasicVideo
    {
        int GetVideoSize(out int width, out int height);
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr owner);
        int put_WindowStyle(WindowStyle windowStyle);
        int SetWindowPosition(int left, int top, int width, int height);
        int put_Visible(OABool visible);
        int put_MessageDrain(IntPtr drain);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder graph);
        int RenderStream(Guid category, Guid mediaType, object source, IBaseFilter compressor, IBaseFilter renderer);
    }

    public interface ISampleGrabber
    {
        int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
        int SetMediaType(AMMediaType mediaType);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample sample);
        int BufferCB(double sampleTime, IntPtr buffer, int bufferLength);
    }

    public interface IAMStreamConfig
    {
        int GetNumberOfCapabilities(out int count, out int size);
        int GetFormat(out AMMediaType mediaType);
        int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamCaps);
        int SetFormat(AMMediaType mediaType);
    }

    public interface IAMCameraControl
    {
        int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
        int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags flags);
        int Set(CameraControlProperty property, int value, CameraControlFlags flags);
    }

    [Flags]
    public enum WindowStyle { Child = 1, ClipChildren = 2 }

    public enum OABool { False = 0, True = -1 }

    public enum CameraControlProperty { Focus }

    [Flags]
    public enum CameraControlFlags { Auto = 1, Manual = 2 }

    // the identifiers are only ever compared within this stand-in, so each is simply a new one
    public static class FilterCategory { public static readonly Guid VideoInputDevice = Guid.NewGuid(); }
    public static class PinCategory { public static readonly Guid Capture = Guid.NewGuid(); }
    public static class MediaType { public static readonly Guid Video = Guid.NewGuid(); }
    public static class MediaSubType { public static readonly Guid RGB24 = Guid.NewGuid(); }
    public static class FormatType { public static readonly Guid VideoInfo = Guid.NewGuid(); }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        /// <summary>
        /// Only the width and height of BITMAPINFOHEADER are here, so bit depth and image size are
        /// not carried as they are in DirectShow.
        /// </summary>
        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoStreamConfigCaps
    {
        public Size MinOutputSize;
        public Size MaxOutputSize;
        public Size MaxCroppingSize;
        public int OutputGranularityX;
        public int OutputGranularityY;
        public long MinFrameInterval;
        public long MaxFrameInterval;
    }

    public class DsROTEntry { }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            // Every failure code gives the same COMException message here, whereas DirectShowLib
            // looks up a message for the code.
            if (hr < 0)
                throw new COMException("DirectShow call failed", hr);
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            Marshal.FreeCoTaskMem(mediaType.formatPtr);
            mediaType.formatPtr = IntPtr.Zero;
        }
    }

    public static class DsFindPin
    {
        // a simulated camera has one pin, its capture pin, and the filter itself stands for it
        public static IPin ByCategory(IBaseFilter filter, Guid category, int index)
        {
            // Category and index are ignored, and a filter that does not itself implement IPin
            // gives null, whereas DirectShowLib searches the filter's pins.
            return filter as IPin;
        }
    }

    public class DsDevice
    {
        public string Name { get; private set; }
        public DeviceMoniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            if (category != FilterCategory.VideoInputDevice)
                return new DsDevice[0];

            // width, height and frames per second of each format; the first is the camera's default
            return new DsDevice[]
            {
                new DsDevice("Simulated Camera 1", new DeviceMoniker(0, new int[,] { { 640, 480, 30 }, { 640, 480, 15 }, { 1280, 720, 30 }, { 320, 240, 30 } })),
                new DsDevice("Simulated Camera 2", new DeviceMoniker(1, new int[,] { { 1280, 720, 30 }, { 960, 540, 25 }, { 800, 600, 15 }, { 640, 480, 30 } }))
            };
        }

        private DsDevice(string name, DeviceMoniker moniker)
        {
            Name = name;
            Mon = moniker;
        }
    }

    public class DeviceMoniker
    {
        private int _camera;
        private int[,] _formats;

        public DeviceMoniker(int camera, int[,] formats)
        {
            _camera = camera;
            _formats = formats;
        }

        public int BindToObject(object bindContext, object moniker, ref Guid interfaceId, out object result)
        {
            // The interface asked for is ignored, and every call binds a new capture filter, whose
            // format is back at the list's first entry.
            result = new CaptureFilter(_camera, _formats);
            return 0;
        }
    }

    // a simulated camera: the filter, its capture pin, its stream configuration and its focus
    public class CaptureFilter : IBaseFilter, IPin, IAMStreamConfig, IAMCameraControl
    {
        public readonly int Camera;
        private int[,] _formats;
        private int _focus = 50;
        private CameraControlFlags _focusFlags = CameraControlFlags.Auto;

        // the format in use
        public int Width;
        public int Height;
        public long AvgTimePerFrame;

        public CaptureFilter(int camera, int[,] formats)
        {
            Camera = camera;
            _formats = formats;
            Width = formats[0, 0];
            Height = formats[0, 1];
            AvgTimePerFrame = 10000000 / formats[0, 2];
        }

        public int GetNumberOfCapabilities(out int count, out int size)
        {
            count = _formats.GetLength(0);
            size = Marshal.SizeOf(typeof(VideoStreamConfigCaps));
            return 0;
        }

        public int GetFormat(out AMMediaType mediaType)
        {
            mediaType = NewMediaType(Width, Height, AvgTimePerFrame);
            return 0;
        }

        public int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamCaps)
        {
            // An index outside the list throws IndexOutOfRangeException here, where DirectShow
            // reports it with a return code instead.
            Size size = new Size(_formats[index, 0], _formats[index, 1]);
            long interval = 10000000 / _formats[index, 2];

            VideoStreamConfigCaps caps = new VideoStreamConfigCaps();
            caps.MinOutputSize = caps.MaxOutputSize = caps.MaxCroppingSize = size;
            caps.OutputGranularityX = caps.OutputGranularityY = 1;
            caps.MinFrameInterval = caps.MaxFrameInterval = interval;
            Marshal.StructureToPtr(caps, streamCaps, false);

            mediaType = NewMediaType(size.Width, size.Height, interval);
            return 0;
        }

        public int SetFormat(AMMediaType mediaType)
        {
            VideoInfoHeader header = new VideoInfoHeader();
            // Any format is taken without being checked against the list, while a real capture pin
            // rejects a format it cannot deliver.
            Marshal.PtrToStructure(mediaType.formatPtr, header);
            Width = header.BmiHeader.Width;
            Height = header.BmiHeader.Height;
            AvgTimePerFrame = header.AvgTimePerFrame;
            return 0;
        }

        private static AMMediaType NewMediaType(int width, int height, long avgTimePerFrame)
        {
            VideoInfoHeader header = new VideoInfoHeader();
            header.SrcRect.right = width;
            header.SrcRect.bottom = height;
            header.AvgTimePerFrame = avgTimePerFrame;
            header.BmiHeader.Width = width;
            header.BmiHeader.Height = height;

            AMMediaType mediaType = new AMMediaType();
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            mediaType.formatType = FormatType.VideoInfo;
            mediaType.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(header));
            Marshal.StructureToPtr(header, mediaType.formatPtr, false);
            return mediaType;
        }

        public int Get(CameraControlProperty property, out int value, out CameraControlFlags flags)
        {
            value = _focus;
            flags = _focusFlags;
            return 0;
        }

        public int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags flags)
        {
            min = 0;
            max = 100;
            steppingDelta = 1;
            defaultValue = 50;
            flags = CameraControlFlags.Auto | CameraControlFlags.Manual;
            return 0;
        }

        public int Set(CameraControlProperty property, int value, CameraControlFlags flags)
        {
            _focus = value;
            _focusFlags = flags;
            return 0;
        }
    }

    public class SampleGrabber : ISampleGrabber, IBaseFilter
    {
        public ISampleGrabberCB Callback;

        public int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback)
        {
            Callback = callback;
            return 0;
        }

        // the simulated cameras make RGB24 video only, which is what the grabber is asked for
        public int SetMediaType(AMMediaType mediaType)
        {
            // The media type is neither stored nor checked here, whereas DirectShow's sample
            // grabber accepts only connections of that type.
            return 0;
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private FilterGraph _graph;

        public int SetFiltergraph(IGraphBuilder graph)
        {
            _graph = (FilterGraph)graph;
            return 0;
        }

        // joins the camera to the grabber, whose output goes to the graph's video renderer
        public int RenderStream(Guid category, Guid mediaType, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            // Category, media type and renderer are ignored, and the casts throw for any other
            // kind of filter. DirectShow's builder connects whatever filters it is given and adds
            // a default renderer when none is named.
            _graph.Source = (CaptureFilter)source;
            _graph.Grabber = (SampleGrabber)compressor;
            return 0;
        }
    }

    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaPosition, IBasicVideo, IVideoWindow
    {
        private static readonly int[] Colours = { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00 };

        public CaptureFilter Source;
        public SampleGrabber Grabber;
        private Control _owner;
        private Rectangle _position;
        private volatile bool _visible;
        private volatile bool _running;
        private Thread _thread;
        private Bitmap _undrawn;

        // the graph is joined by RenderStream; being in it alone changes nothing here
        public int AddFilter(IBaseFilter filter, string name)
        {
            return 0;
        }

        public int RemoveFilter(IBaseFilter filter)
        {
            return 0;
        }

        public int GetVideoSize(out int width, out int height)
        {
            width = Source.Width;
            height = Source.Height;
            return 0;
        }

        public int put_Owner(IntPtr owner)
        {
            // A handle that belongs to no control of this process gives null here, unlike
            // DirectShow, which takes any window handle.
            _owner = Control.FromHandle(owner);
            return 0;
        }

        // the picture is drawn into the owner itself, so there is no window of its own to style,
        // and the owner's messages reach it already
        public int put_WindowStyle(WindowStyle windowStyle)
        {
            return 0;
        }

        public int put_MessageDrain(IntPtr drain)
        {
            return 0;
        }

        public int SetWindowPosition(int left, int top, int width, int height)
        {
            _position = new Rectangle(left, top, width, height);
            _owner.Invalidate();
            return 0;
        }

        public int put_Visible(OABool visible)
        {
            _visible = visible == OABool.True;
            return 0;
        }

        public int Run()
        {
            if (_thread == null)
            {
                _running = true;
                _thread = new Thread(MakeFrames);
                _thread.IsBackground = true;
                _thread.Start();
            }
            return 0;
        }

        public int Stop()
        {
            _running = false;
            if (_thread != null)
                _thread.Join();
            _thread = null;
            return 0;
        }

        private void MakeFrames()
        {
            int width = Source.Width, height = Source.Height;
            int length = width * height * 3;
            byte[] pixels = new byte[length];
            IntPtr buffer = Marshal.AllocCoTaskMem(length);
            BitmapData bufferData = new BitmapData();
            bufferData.Width = width;
            bufferData.Height = height;
            bufferData.Stride = width * 3;
            bufferData.PixelFormat = PixelFormat.Format24bppRgb;
            bufferData.Scan0 = buffer;
            DateTime start = DateTime.Now;
            try
            {
                while (_running)
                {
                    double time = (DateTime.Now - start).TotalSeconds;
                    Paint(pixels, width, height, Source.Camera, time);
                    Marshal.Copy(pixels, 0, buffer, length);
                    if (Grabber.Callback != null)
                        Grabber.Callback.BufferCB(time, buffer, length);

                    Bitmap frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                    frame.UnlockBits(frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly | ImageLockMode.UserInputBuffer, PixelFormat.Format24bppRgb, bufferData));
                    frame.RotateFlip(RotateFlipType.RotateNoneFlipY);
                    Render(frame);

                    Thread.Sleep((int)(Source.AvgTimePerFrame / 10000));
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        // four coloured quadrants, in an order that turns with the camera, and a white bar that
        // crosses the picture every four seconds; rows bottom-up and blue, green, red, as DirectShow gives RGB24
        private static void Paint(byte[] pixels, int width, int height, int camera, double time)
        {
            int bar = (int)(time / 4 % 1 * width);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int quadrant = (y < height / 2 ? 0 : 2) + (x < width / 2 ? 0 : 1);
                    int colour = x >= bar && x < bar + width / 16 ? 0xFFFFFF : Colours[(quadrant + camera) % 4];
                    int i = ((height - 1 - y) * width + x) * 3;
                    pixels[i] = (byte)colour;
                    pixels[i + 1] = (byte)(colour >> 8);
                    pixels[i + 2] = (byte)(colour >> 16);
                }
            }
        }

        // the video renderer's part: the newest frame is drawn on the owner's thread; one that the
        // owner has not drawn yet is dropped for a newer one
        private void Render(Bitmap frame)
        {
            Bitmap undrawn = Interlocked.Exchange(ref _undrawn, frame);
            if (undrawn != null)
            {
                undrawn.Dispose();
                return;
            }
            try
            {
                _owner.BeginInvoke((MethodInvoker)Draw);
            }
            catch (InvalidOperationException)
            {
                // the owner has no window (any more)
            }
        }

        private void Draw()
        {
            Bitmap frame = Interlocked.Exchange(ref _undrawn, null);
            if (_visible)
            {
                using (Graphics g = _owner.CreateGraphics())
                {
                    g.DrawImage(frame, _position);
                }
            }
            frame.Dispose();
        }
    }
}
