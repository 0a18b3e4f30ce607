/*
 * Runs a camera preview through DirectShow inside a WinForms control, with an editable chain of
 * image effects and a shaded selection drawn onto every frame. StartPreview builds the graph in a
 * fixed order: the camera filter, an optional format change, a sample grabber that calls back into
 * this object, and the default renderer re-parented into the preview control. BufferCB copies each
 * frame into a Bitmap, runs the effect list under a lock, and writes the result back into the same
 * buffer. UpdateAspectRatio and the resize handler keep the renderer window letterboxed to the
 * shape that the effect chain produces. The graph reference is static, and the effect methods do
 * nothing until StartPreview has set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

namespace FloatingCamera
{
    /// <summary>
    /// Describes one capture format as the camera reports it: frame size and frame interval in
    /// 100-nanosecond units. Selected marks the format that was active on the device.
    /// </summary>
    public class VideoProperties : IComparable<VideoProperties>
    {
        public int Width;
        public int Height;
        public long AvgTimePerFrame;
        public bool Selected;
        public double Framerate
        {
            get
            {
                // An interval of 333333 gives 10000000/333333 ≈ 30.00003 fps, and an interval of 0
                // gives infinity instead of throwing.
                return 10000000.0 / this.AvgTimePerFrame;
            }
            set
            {
                // The cast truncates, so 30 fps becomes 333333, which reads back as 30.00003
                // rather than exactly 30.
                AvgTimePerFrame = (long)(10000000.0 / value);
            }
        }
        /// <summary>
        /// An interval of 1 keeps Framerate finite, and ConfigVideoDevice overwrites all three
        /// fields.
        /// </summary>
        public VideoProperties()
            : this(1, 1, 1)
        { }
        public VideoProperties(int width, int height, long avgTimePerFrame)
        {
            Width = width;
            Height = height;
            AvgTimePerFrame = avgTimePerFrame;
            Selected = false;
        }

        /// <summary>
        /// Selected is left out of the comparison, so a capability equals the active format
        /// whenever their size and interval match.
        /// </summary>
        public override bool Equals(object obj)
        {
            VideoProperties other = obj as VideoProperties;
            if(other != null &&
                this.Width == other.Width &&
                this.Height == other.Height &&
                this.AvgTimePerFrame == other.AvgTimePerFrame)
                return true;

            return false;
        }

        /// <summary>
        /// Orders by width, then height, then framerate. The framerate difference is truncated to
        /// int, so 30 fps against 29.97 fps gives 0.
        /// </summary>
        public int CompareTo(VideoProperties other)
        {
            if (this.Width != other.Width)
            {
                return this.Width - other.Width;
            }

            if (this.Height != other.Height)
            {
                return this.Height - other.Height;
            }

            return (int)(this.Framerate - other.Framerate);
        }
    }

    public class VideoDevice : ISampleGrabberCB
    {
        // graphics
        private Control _previewControl;
        private Control _eventControl;

        // filters
        private IMediaControl _mediaControl = null;
        private IMediaPosition _mediaPosition = null;
        private IVideoWindow _videoWindow = null;
        private IBaseFilter _videoDeviceFilter = null;

        // video
        private int _videoWidth;
        private int _videoHeight;
        /// <summary>
        /// The width/height ratio of the frame after all effects. UpdateAspectRatio sets it, and
        /// the resize handler reads it.
        /// </summary>
        private double _videoAspectRatio;
        /// <summary>
        /// The area of the preview control, in control pixels, where the video is placed.
        /// </summary>
        private Rectangle _videoRectangle;
        /// <summary>
        /// The selection as fractions (0..1) of the frame, with Y counted from the bottom.
        /// RectangleF.Empty means that no overlay is drawn.
        /// </summary>
        private RectangleF _selectionRectangle;

        // optional effects
        private List<VideoEffect> _effects = new List<VideoEffect>();

        // rot
        private DsROTEntry _dsRot = null;

        /// <summary>
        /// This subscribes to resizes before any graph exists. Until StartPreview runs, the
        /// handler's catch absorbs the call on the null window.
        /// </summary>
        public VideoDevice(Control previewControl)
        {
            _previewControl = previewControl;
            _previewControl.SizeChanged += new EventHandler(_previewControl_SizeChanged);

            _effects = new List<VideoEffect>();
            _videoRectangle = new Rectangle(0, 0, _previewControl.Width, _previewControl.Height);
            _selectionRectangle = RectangleF.Empty;
        }

        void _previewControl_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                // Example: a 640×360 control (ratio 1.78) showing 4:3 video takes the else branch,
                // where width = 360×1.333 = 480 and left = (640−480)/2 = 80.
                double previewAspectRatio = (double)_previewControl.Width / _previewControl.Height;

                int tx = 0, ty = 0;
                int tw = _previewControl.Width;
                int th = _previewControl.Height;

                // Video wider than the control fills the width and is centered vertically. For
                // example, 16:9 video in a 400×400 control gets height 225 and top 87.
                if (_videoAspectRatio > previewAspectRatio)
                {
                    th = (int)(tw / _videoAspectRatio);
                    ty = (_previewControl.Height - th) / 2;
                }
                else
                {
                    tw = (int)(th * _videoAspectRatio);
                    tx = (_previewControl.Width - tw) / 2;
                }

                _videoRectangle = new Rectangle(tx, ty, tw, th);
                // Before StartPreview, _videoWindow is null, so only _videoRectangle changes and
                // the thrown exception is swallowed.
                _videoWindow.SetWindowPosition(tx, ty, tw, th);
            }
            catch { }
        }

        /// <summary>
        /// Each change to the list recomputes the aspect ratio, so the preview window takes the
        /// shape of the chain's output.
        /// </summary>
        public void AddEffect(VideoEffect effect)
        {
            try
            {
                if (_graphBuilder == null)
                    return;

                // BufferCB walks the same list under this lock on the graph's streaming thread.
                lock (_effects)
                {
                    _effects.Add(effect);
                }
                UpdateAspectRatio();
            }
            catch { }
        }

        public void ResetEffects()
        {
            try
            {
                if (_graphBuilder == null)
                    return;

                lock (_effects)
                {
                    _effects.Clear();
                }
                UpdateAspectRatio();
            }
            catch { }
        }

        /// <summary>
        /// Removes only the most recently added effect. On an empty list it just recomputes the
        /// ratio.
        /// </summary>
        public void UndoEffects()
        {
            try
            {
                if (_graphBuilder == null)
                    return;

                lock (_effects)
                {
                    if (_effects.Count > 0)
                    {
                        _effects.RemoveAt(_effects.Count - 1);
                    }
                }
                UpdateAspectRatio();
            }
            catch { }
        }

        /// <summary>
        /// Returns the same list that the frame callback locks and walks. Changes made through this
        /// property do not recompute the aspect ratio.
        /// </summary>
        public List<VideoEffect> Effects
        {
            get { return _effects; }
            set { _effects = value; }
        }

        /// <summary>
        /// Finds the output shape by running the chain on a blank bitmap of camera size. For
        /// example, 640×480 through RotateRightEffect becomes 480×640, giving a ratio of 0.75. The
        /// method then re-letterboxes the preview.
        /// </summary>
        private void UpdateAspectRatio()
        {
            Bitmap temp = new Bitmap(_videoWidth, _videoHeight);
            lock (_effects)
            {
                foreach (VideoEffect effect in _effects)
                {
                    Bitmap t;
                    try
                    {
                        t = effect.ProcessFrame(temp);
                    }
                    finally
                    {
                        temp.Dispose();
                    }
                    temp = t;
                }
            }

            _videoAspectRatio = (double)temp.Width / temp.Height;
            temp.Dispose();
            _previewControl_SizeChanged(null, null);
        }

        public Rectangle GetVideoRectangle()
        {
            return _videoRectangle;
        }

        public void SetSelectionRectangle(RectangleF rect)
        {
            _selectionRectangle = rect;
        }

        /// <summary>
        /// Returns every distinct format the camera lists, with the format active before any change
        /// marked Selected. When videoProperties is null, the device format is left as it is.
        /// Throws if the name matches no device or if a checked DirectShow call fails.
        /// </summary>
        public List<VideoProperties> StartPreview(string videoDeviceName, VideoProperties videoProperties)
        {
            // to get clean restart, close interfaces before making new ones:
            CloseInterfaces();

            // main control graph
            _graphBuilder = (IGraphBuilder)new FilterGraph();

            // capture filter graph
            int hr;
            ICaptureGraphBuilder2 captureGraphBuilder2 = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            // get the media control interface for controlling video
            _mediaControl = (IMediaControl)_graphBuilder;

            // attach filter graph to the capture graph
            hr = captureGraphBuilder2.SetFiltergraph(_graphBuilder);
            DsError.ThrowExceptionForHR(hr);

            // get media position interface
            _mediaPosition = (IMediaPosition)_graphBuilder;

            // create the video filter
            _videoDeviceFilter = GetVideoDeviceFilter(videoDeviceName);
            if (_videoDeviceFilter == null)
            {
                throw new Exception("Device not found");
            }
            hr = _graphBuilder.AddFilter(_videoDeviceFilter, "Video Source");
            DsError.ThrowExceptionForHR(hr);

            // set video capture format
            List<VideoProperties> vps = ConfigVideoDevice(_videoDeviceFilter, videoProperties);

            // Focus is best effort: filters without IAMCameraControl are skipped, and a failing
            // call is swallowed so the preview still starts.
            try
            {
                // set focus to some fixed, usable value
                SetManualFocus(_videoDeviceFilter);

            }
            catch { }

            ISampleGrabber sampleGrabber = (ISampleGrabber)new SampleGrabber();
            // The grabber must be restricted to RGB24 before RenderStream connects it, because
            // BufferCB reads 3 bytes per pixel.
            ConfigSampleGrabber(sampleGrabber);
            IBaseFilter sampleGrabberFilter = (IBaseFilter)sampleGrabber;
            // RenderStream below connects the camera to the grabber. Since no renderer is passed,
            // the builder adds a default one, whose window is taken over further down.
            _graphBuilder.AddFilter(sampleGrabberFilter, "SampleGrabber");
            

            // render the output pin
            hr = captureGraphBuilder2.RenderStream(PinCategory.Capture, MediaType.Video, _videoDeviceFilter, sampleGrabberFilter, null);
            DsError.ThrowExceptionForHR(hr);

            // get the video width and height
            IBasicVideo basicVideo = (IBasicVideo)_graphBuilder;
            // Read after RenderStream, once the stream is connected. The bitmaps in BufferCB and
            // UpdateAspectRatio use these dimensions.
            basicVideo.GetVideoSize(out _videoWidth, out _videoHeight);
            DsError.ThrowExceptionForHR(hr);
            UpdateAspectRatio();

            // Get the video window interface
            _videoWindow = (IVideoWindow)_graphBuilder;

            // set video window properties
            hr = _videoWindow.put_Owner(_previewControl.Handle);
            DsError.ThrowExceptionForHR(hr);

            hr = _videoWindow.put_WindowStyle(WindowStyle.Child | WindowStyle.ClipChildren);
            DsError.ThrowExceptionForHR(hr);

            // This starts at full size, and the resize handler call below then corrects it to the
            // letterboxed rectangle.
            hr = _videoWindow.SetWindowPosition(0, 0, _previewControl.Width, _previewControl.Height);
            DsError.ThrowExceptionForHR(hr);

            hr = _videoWindow.put_Visible(OABool.True);
            DsError.ThrowExceptionForHR(hr);

            hr = _videoWindow.put_MessageDrain(_previewControl.Handle);
            DsError.ThrowExceptionForHR(hr);

            // Set initial video rectangle
            _previewControl_SizeChanged(null, null);

            // Only the local references are released. The graph holds its own reference to the
            // grabber filter, and _graphBuilder keeps the graph until CloseInterfaces.
            if (Marshal.IsComObject(captureGraphBuilder2))
                Marshal.ReleaseComObject(captureGraphBuilder2);
            if (Marshal.IsComObject(sampleGrabber))
                Marshal.ReleaseComObject(sampleGrabber);
            

            // Run the graph
            hr = _mediaControl.Run();
            DsError.ThrowExceptionForHR(hr);

            return vps;
        }

        /// <summary>
        /// Sets focus to manual mode at the default value that GetRange reports. Any failing call
        /// throws.
        /// </summary>
        private void SetManualFocus(IBaseFilter videoDeviceFilter)
        {
            int hr;

            IAMCameraControl camControl = videoDeviceFilter as IAMCameraControl;
            if (camControl != null)
            {
                int currentValue;
                CameraControlFlags flags;

                hr = camControl.Get(CameraControlProperty.Focus, out currentValue, out flags);
                DsError.ThrowExceptionForHR(hr);

                int min;
                int max;
                int delta;
                int defaultValue;
                hr = camControl.GetRange(CameraControlProperty.Focus, out min, out max, out delta, out defaultValue, out flags);
                DsError.ThrowExceptionForHR(hr);

                hr = camControl.Set(CameraControlProperty.Focus, defaultValue, CameraControlFlags.Manual);
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Returns at once if no graph exists. It hides the renderer window and drops its interface
        /// before stopping the graph, and leaves the graph and filters for CloseInterfaces to
        /// release.
        /// </summary>
        public void StopGraph()
        {
            if (_graphBuilder == null)
                return;

            if (_videoWindow != null)
            {
                _videoWindow.put_Visible(OABool.False);
                _videoWindow = null;
            }

            if (_mediaControl != null)
            {
                _mediaControl.Stop();
            }
        }

        /// <summary>
        /// The teardown order is: stop, detach the camera filter, release the graph, then release
        /// the filter. It can run with nothing built, because the failing RemoveFilter is swallowed
        /// and the null checks skip the rest.
        /// </summary>
        public void CloseInterfaces()
        {
            // stop, especially release video window
            StopGraph();

            try
            {
                _graphBuilder.RemoveFilter(_videoDeviceFilter);
            }
            catch { }

            if (_graphBuilder != null)
            {
                if (Marshal.IsComObject(_graphBuilder))
                    Marshal.ReleaseComObject(_graphBuilder);
                _graphBuilder = null;
            }

            _mediaPosition = null;
            _mediaControl = null;
            _videoWindow = null;

            if (_videoDeviceFilter != null)
            {
                if (Marshal.IsComObject(_videoDeviceFilter))
                    Marshal.ReleaseComObject(_videoDeviceFilter);
                _videoDeviceFilter = null;
            }
        }

        // query and configure camera (find best size still greater than the size the user asked for)
        private List<VideoProperties> ConfigVideoDevice(IBaseFilter videoDeviceFilter, VideoProperties videoProperties)
        {
            // Lists every capability of capture pin 0 without duplicates. When a format is
            // requested, it calls SetFormat for each capability whose size range, aspect ratio,
            // granularity and interval range accept the request, so a later match overrides an
            // earlier one.
            int hr;
            List<VideoProperties> vps = new List<VideoProperties>();

            AMMediaType media = null;
            IAMStreamConfig sconfig = null;

            IPin pPin = DsFindPin.ByCategory(videoDeviceFilter, PinCategory.Capture, 0);

            sconfig = pPin as IAMStreamConfig;

            try
            {
                if (sconfig == null)
                {
                    throw new Exception("Cannot get IAMStreamConfig");
                }

                int iCount, iSize;
                hr = sconfig.GetNumberOfCapabilities(out iCount, out iSize);
                DsError.ThrowExceptionForHR(hr);

                VideoStreamConfigCaps scc = new VideoStreamConfigCaps();
                // The per-capability buffer below is sized as VideoStreamConfigCaps, so any other
                // reported size stops configuration with an exception.
                if (iSize != Marshal.SizeOf(scc))
                {
                    throw new Exception("Video Stream not found");
                }

                AMMediaType pMtCurr = null;
                // The current format is read before the loop, so Selected marks the format active
                // on entry, not one set during this call.
                hr = sconfig.GetFormat(out pMtCurr);
                DsError.ThrowExceptionForHR(hr);
                VideoInfoHeader currVIH = new VideoInfoHeader();
                Marshal.PtrToStructure(pMtCurr.formatPtr, currVIH);
                VideoProperties currVideoProperties = new VideoProperties(currVIH.BmiHeader.Width, currVIH.BmiHeader.Height, currVIH.AvgTimePerFrame);
                DsUtils.FreeAMMediaType(pMtCurr);

                for (int i = 0; i < iCount; i++)
                {
                    // A fresh unmanaged buffer is allocated for each capability and freed at the
                    // end of the same iteration.
                    IntPtr ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(scc));
                    Marshal.StructureToPtr(scc, ptr, false);

                    hr = sconfig.GetStreamCaps(i, out media, ptr);
                    DsError.ThrowExceptionForHR(hr);

                    Marshal.PtrToStructure(ptr, scc);

                    VideoInfoHeader vih = new VideoInfoHeader();
                    Marshal.PtrToStructure(media.formatPtr, vih);

                    VideoProperties vp = new VideoProperties();
                    vp.AvgTimePerFrame = vih.AvgTimePerFrame;
                    vp.Width = vih.BmiHeader.Width;
                    vp.Height = vih.BmiHeader.Height;
                    if (vp.Equals(currVideoProperties))
                    {
                        vp.Selected = true;
                    }

                    // Equals ignores Selected, so only the first capability with a given size and
                    // interval is kept.
                    if (!vps.Contains(vp))
                    {
                        vps.Add(vp);
                    }

                    // With no request, capabilities are only collected.
                    if (videoProperties == null)
                    {
                        DsUtils.FreeAMMediaType(media);
                        media = null;
                        Marshal.FreeCoTaskMem(ptr);

                        continue;
                    }

                    // find the first resolution that contains the window size
                    long ftime = videoProperties.AvgTimePerFrame;
                    if (videoProperties.Width >= scc.MinOutputSize.Width && videoProperties.Height >= scc.MinOutputSize.Height &&
                        videoProperties.Width <= scc.MaxOutputSize.Width && videoProperties.Height <= scc.MaxOutputSize.Height)
                    {
                        // found one that contains the window, make sure the ratio is correct
                        int currentFullHeight = videoProperties.Width * scc.MaxCroppingSize.Height / scc.MaxCroppingSize.Width;
                        // The requested height must equal the width scaled by the cropping area's
                        // ratio, in integer math. For example, with MaxCroppingSize 640×480, a
                        // width of 320 needs a height of exactly 320×480/640 = 240.
                        if (videoProperties.Height == currentFullHeight)
                        {
                            // The size must lie on the grid that starts at MinOutputSize. With a
                            // minimum of 160 and granularity 8, a width of 320 gives (320−160)%8 =
                            // 0 and passes, while 324 gives 4 and fails. A granularity of 0 throws
                            // DivideByZeroException.
                            int resX = (videoProperties.Width - scc.MinOutputSize.Width) % scc.OutputGranularityX;
                            int resY = (videoProperties.Height - scc.MinOutputSize.Height) % scc.OutputGranularityY;
                            if (resX == 0 && resY == 0)
                            {
                                // found it, set the struct
                                vih.SrcRect.top = 0;
                                vih.SrcRect.left = 0;
                                vih.SrcRect.right = scc.MaxCroppingSize.Width;
                                vih.SrcRect.bottom = scc.MaxCroppingSize.Height;

                                // The output takes the requested size while the source spans the
                                // full cropping area, so the camera scales instead of cropping.
                                vih.BmiHeader.Width = videoProperties.Width;
                                vih.BmiHeader.Height = videoProperties.Height;
                                // The format is sent only if the requested interval fits the
                                // capability's range. For example, 333333 (30 fps) fits a range of
                                // 333333..10000000, which is 30 down to 1 fps.
                                if (ftime >= scc.MinFrameInterval && ftime <= scc.MaxFrameInterval)
                                {
                                    vih.AvgTimePerFrame = ftime;
                                    // The edited header is written back into the media type's
                                    // format block, which SetFormat reads.
                                    Marshal.StructureToPtr(vih, media.formatPtr, false);
                                    hr = sconfig.SetFormat(media);
                                    DsError.ThrowExceptionForHR(hr);
                                }
                            }
                        }
                    }
                    DsUtils.FreeAMMediaType(media);
                    media = null;
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            finally
            {
                // Frees a media type that is still allocated when an exception leaves the loop
                // early.
                if (media != null)
                {
                    DsUtils.FreeAMMediaType(media);
                    media = null;
                }
            }

            return vps;
        }

        /// <summary>
        /// Mode 1 selects BufferCB rather than SampleCB, so frames arrive as raw buffers. Size is
        /// left open, so the connection decides it.
        /// </summary>
        private void ConfigSampleGrabber(ISampleGrabber sampleGrabber)
        {
            sampleGrabber.SetCallback(this, 1);
            AMMediaType mt = new AMMediaType();
            mt.majorType = MediaType.Video;
            mt.subType = MediaSubType.RGB24;
            mt.formatType = FormatType.VideoInfo;
            sampleGrabber.SetMediaType(mt);
        }

        /// <summary>
        /// Edits each frame in place: it copies the buffer into a Bitmap, runs the effects on a
        /// copy, draws the result back, shades the selection, and copies the frame back into the
        /// buffer, which continues on to the renderer. Returns 0 in every case.
        /// </summary>
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            Bitmap frame = null, tframe = null;
            Graphics g = null;
            try
            {
                // the frame is copied in from the buffer and back out at the end, since Mono's GDI+ cannot wrap a 24-bit buffer
                Rectangle frameRect = new Rectangle(0, 0, _videoWidth, _videoHeight);
                BitmapData buffer = new BitmapData();
                buffer.Width = _videoWidth;
                buffer.Height = _videoHeight;
                // Rows are taken as exactly width×3 bytes, so a 640-wide frame gives 1920 bytes
                // per row.
                buffer.Stride = _videoWidth * 3;
                buffer.PixelFormat = PixelFormat.Format24bppRgb;
                buffer.Scan0 = pBuffer;
                frame = new Bitmap(_videoWidth, _videoHeight, PixelFormat.Format24bppRgb);
                // With UserInputBuffer, this WriteOnly lock and unlock copies the pixels at
                // pBuffer into the bitmap. The ReadOnly pair near the end copies the finished
                // bitmap back.
                frame.UnlockBits(frame.LockBits(frameRect, ImageLockMode.WriteOnly | ImageLockMode.UserInputBuffer, PixelFormat.Format24bppRgb, buffer));
                g = Graphics.FromImage(frame);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.CompositingMode = CompositingMode.SourceOver;

                // The effects get a copy because frame stays the drawing target of g.
                tframe = new Bitmap(frame);
                lock (_effects)
                {
                    foreach (VideoEffect effect in _effects)
                    {
                        Bitmap t = effect.ProcessFrame(tframe);
                        tframe.Dispose();
                        tframe = t;
                    }
                }
                // The result is stretched to camera size whatever its shape. For example, a
                // rotated 480×640 image fills the 640×480 frame, and the 0.75-ratio window set by
                // UpdateAspectRatio restores its proportions on screen.
                g.DrawImage(tframe, 0, 0, _videoWidth, _videoHeight);



                // draw selection
                if (_selectionRectangle != RectangleF.Empty)
                {
                    Rectangle selPx = new Rectangle();

                    // fix if negative
                    if (_selectionRectangle.Width < 0)
                    {
                        // A negative size is made positive while covering the same area: X 0.6
                        // with width −0.2 becomes X 0.4 with width 0.2. The corrected values are
                        // stored back into the field.
                        _selectionRectangle.Width = Math.Abs(_selectionRectangle.Width);
                        _selectionRectangle.X -= _selectionRectangle.Width;
                    }
                    if (_selectionRectangle.Height < 0)
                    {
                        _selectionRectangle.Height = Math.Abs(_selectionRectangle.Height);
                        _selectionRectangle.Y -= _selectionRectangle.Height;
                    }

                    // Fractions become pixels: X 0.25 on a 640-wide frame is 160.
                    selPx.X = (int)(_selectionRectangle.X * _videoWidth);
                    selPx.Y = (int)(_selectionRectangle.Y * _videoHeight);
                    selPx.Width = (int)(_selectionRectangle.Width * _videoWidth);
                    selPx.Height = (int)(_selectionRectangle.Height * _videoHeight);

                    // Y is flipped because the RGB24 frame is stored bottom-up. For example, Y 0.1
                    // and height 0.5 on 480 rows give a top row of 480−240−48 = 192.
                    selPx.Y = _videoHeight - selPx.Height - selPx.Y;

                    g.SmoothingMode = SmoothingMode.None;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Alpha 150 of 255 shades the area translucently without hiding the video.
                    SolidBrush brush = new SolidBrush(Color.FromArgb(150, 100, 100, 100));
                    g.FillRectangle(brush, selPx);
                    brush.Dispose();
                }

                tframe.Dispose();
                g.Dispose();
                // Copies the finished frame back into pBuffer, which is what the renderer then
                // shows.
                frame.UnlockBits(frame.LockBits(frameRect, ImageLockMode.ReadOnly | ImageLockMode.UserInputBuffer, PixelFormat.Format24bppRgb, buffer));
                frame.Dispose();
            }
            catch (Exception)
            {
                // an effect that fails leaves the frame as it came, and what was made for it is released all the same
                if (tframe != null)
                    tframe.Dispose();
                if (g != null)
                    g.Dispose();
                if (frame != null)
                    frame.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// This is never invoked, because SetCallback chose BufferCB.
        /// </summary>
        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            return 0;
        }

        #region static

        /// <summary>
        /// Held statically, so all instances share it. The effect methods of every instance test
        /// it, and StartPreview or CloseInterfaces on any instance replaces or releases it.
        /// </summary>
        static IGraphBuilder _graphBuilder = null;
        /// <summary>
        /// Binds the first device whose name matches exactly. Returns null when no device matches
        /// or when binding throws.
        /// </summary>
        public static IBaseFilter GetVideoDeviceFilter(string deviceName)
        {
            DsDevice[] videoInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);

            try
            {
                foreach (DsDevice device in videoInputDevices)
                {
                    if (device.Name == deviceName)
                    {
                        object source;
                        Guid iid = typeof(IBaseFilter).GUID;
                        device.Mon.BindToObject(null, null, ref iid, out source);

                        return source as IBaseFilter;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names keep the enumeration order and duplicates are not removed, so for two identical
        /// cameras GetVideoDeviceFilter binds the first.
        /// </summary>
        public static List<string> GetVideoDeviceNames()
        {
            DsDevice[] videoInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            List<string> names = new List<string>();

            try
            {
                foreach (DsDevice device in videoInputDevices)
                {
                    names.Add(device.Name);
                }
            }
            catch { }

            return names;
        }
        #endregion
    }
}
