/*
 * Records and previews a camera stream, with at most one session per RecordType held in recordMap.
 * StartRecord starts the capture device and sets up the watermark. For Record or LocalSave it
 * opens a VideoWriter in a dated folder, while a preview session just binds a player; the session
 * then joins recordMap. NewFrame stamps each captured frame, converts it with BitmapToUMat and
 * writes it to every open writer under that session's writeLock. StopRecord removes the session,
 * closes its writer under the same lock, starts any upload and stops the camera once recordMap is
 * empty.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Fleck;
using FluentFTP;
using print_helper.api;
using print_helper.util;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace print_helper
{
    public class VedioDevice
    {
        /// <summary>
        /// 视频设备
        /// </summary>
        public VideoCaptureDevice? videoCaptureDevice;
        /// <summary>
        /// FitBlackBox lets parts of glyphs overhang the layout rectangle instead of being shifted;
        /// NewFrame passes this format to its DrawString call.
        /// </summary>
        private StringFormat format = new StringFormat() { FormatFlags = StringFormatFlags.FitBlackBox };
        /// <summary>
        /// Shared between SetWatermarkConfig, which replaces its members, and NewFrame, which reads
        /// them on every frame; an empty Text turns drawing off.
        /// </summary>
        private WatermarkConfig watermarkConfig = new WatermarkConfig();
        /// <summary>
        /// 录制中的集合
        /// </summary>
        private readonly ConcurrentDictionary<RecordType, RecordParam> recordMap = new ConcurrentDictionary<RecordType, RecordParam>();
        /// <summary>
        /// 视频格式
        /// </summary>
        public Dictionary<string, VideoFormatVo> videoFormatTypeMap = new Dictionary<string, VideoFormatVo>()
        {
            { "0", new VideoFormatVo(".mp4", "MP4V") },
            { "1", new VideoFormatVo(".avi", "MJPG") },
            { "2", new VideoFormatVo(".wmv", "WMV1") }
        };
        /// <summary>
        /// 执行器
        /// </summary>
        private CancelableTask cancelableTask = new CancelableTask();
        /// <summary>
        /// Chooses UMat (true) or Mat (false) in BitmapToUMat; a failed conversion sets it false
        /// and nothing sets it back, so all later frames use Mat.
        /// </summary>
        private bool isUMAT = true;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="videoDeviceName"></param>
        public VedioDevice(string videoDeviceName)
        {
            // If the device can't be created, the failure is only logged and videoCaptureDevice
            // stays null, so a later Start throws and StartRecord reports the error in its
            // response.
            try
            {
                //初始化视频输入
                videoCaptureDevice = new(videoDeviceName);//视频设备名称
                // Every captured frame goes through NewFrame, which is where watermarking and file
                // writing happen.
                videoCaptureDevice.NewFrame += NewFrame;
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.ALL, "视频设备初始化失败" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 开始录制
        /// </summary>
        /// <param name="recordParam"></param>
        public void Start(RecordParam recordParam)
        {
            // videoDeviceConfigIdx is a string index into the device's capability list; a
            // non-numeric or out-of-range value throws here, before anything is started.
            VideoCapabilities videoCapabilities = this.videoCaptureDevice.VideoCapabilities[int.Parse(recordParam.videoDeviceConfigIdx)];
            // An empty watermarkText leaves whatever watermark was set earlier in place.
            if (!String.IsNullOrEmpty(recordParam.watermarkText))
            {
                // 如果没有水印文本或没加入本地保存，说明是第一次保存，那么需要设置水印
                if (String.IsNullOrEmpty(this.watermarkConfig.Text) || !this.recordMap.ContainsKey(RecordType.Record))
                {
                    // The layout uses the requested capability's frame size; by the condition
                    // above, a session started while a Record session is active doesn't change the
                    // watermark.
                    int width = videoCapabilities.FrameSize.Width;
                    int height = videoCapabilities.FrameSize.Height;
                    SetWatermarkConfig(recordParam.Location, recordParam.Fontsize, recordParam.FontColor, recordParam.watermarkText, width, height);
                }
            }
            // Resolution is applied only while the device is stopped; if another session is
            // already running, the requested capability is ignored and LocalSave later reads the
            // resolution actually in use.
            if (!videoCaptureDevice.IsRunning)
            {
                videoCaptureDevice.VideoResolution = videoCapabilities;
                videoCaptureDevice.Start();
            }
        }

        /// <summary>
        /// 本地录制
        /// </summary>
        /// <param name="recordParam"></param>
        /// <param name="uniqueKey"></param>
        public void LocalSave(RecordParam recordParam, string uniqueKey)
        {
            try
            {
                // Reads the running resolution rather than the request, so the writer's frame size
                // and rate match the frames NewFrame will hand it.
                VideoCapabilities videoCapabilities = videoCaptureDevice.VideoResolution;
                int width = videoCapabilities.FrameSize.Width;
                int height = videoCapabilities.FrameSize.Height;
                // 创建视频格式配置
                string savePath = recordParam.RecordType != RecordType.Record ? AppDomain.CurrentDomain.BaseDirectory : DBUtil.GetValue(null, "localVideoPath") ?? AppDomain.CurrentDomain.BaseDirectory;
                // With no stored setting, key "0" selects .mp4 with MP4V.
                string videoType = DBUtil.GetValue("0", "videoFormat");
                // An unknown videoFormat key leaves formatVo null, and the next dereference
                // throws; the catch below logs it and passes it on, so StartRecord fails.
                _ = this.videoFormatTypeMap.TryGetValue(videoType, out VideoFormatVo? formatVo);
                // Example: format "1" and uniqueKey abc give <savePath>\<yyyy-MM-dd>\abc.avi, and
                // the dated folder is created below if it's missing.
                string pathDate = DateTime.Now.ToString("yyyy-MM-dd");
                // 需要本地存储
                string localFilePath = Path.Combine(savePath, pathDate, uniqueKey + formatVo.VideoFormatSuffix);
                string dir = Path.GetDirectoryName(localFilePath);
                // 判断视频路径文件夹是否存在，不存在则新建一个文件夹
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Fourcc takes the four characters of the code, e.g. M, J, P, G for "MJPG"; the
                // final true opens a color writer.
                VideoWriter videoWriter = new VideoWriter(localFilePath, VideoWriter.Fourcc(formatVo.VideoFormat[0], formatVo.VideoFormat[1], formatVo.VideoFormat[2], formatVo.VideoFormat[3]), videoCapabilities.FrameRate, new Size(width, height), true);
                // Frames are written only after StartRecord adds recordParam to recordMap, because
                // NewFrame finds writers through that map.
                recordParam.writer = videoWriter;
                recordParam.localFilePath = localFilePath;
                // 录制时间控制
                string maxRecordTime = DBUtil.GetValue("", "maxRecordTime");
                // The configured value is in milliseconds; an empty setting means 1000*60*30 =
                // 1,800,000 ms, or 30 minutes. Zero or a negative value disables the timer. Only a
                // Record session has one, so a LocalSave session leaves it running.
                int maxRecordLimit = string.IsNullOrEmpty(maxRecordTime) ? 1000 * 60 * 30 : int.Parse(maxRecordTime);
                if (maxRecordLimit > 0 && recordParam.RecordType == RecordType.Record)
                {
                    //视频写完了判断任务是不是存在，如果存在就杀掉，新生成一个
                    this.cancelableTask.Cancel = true;
                    // 实例化一个异步任务
                    this.cancelableTask = new CancelableTask(recordParam.RecordType != RecordType.Record);
                    // The old task, flagged above, returns within one poll, and this one calls
                    // StopRecord(Record) when the limit runs out. Inside this branch the
                    // constructor argument is always false, so the new task starts uncanceled.
                    cancelableTask.Start(this, recordParam.RecordType, maxRecordLimit);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"LocalSave视频录制失败:{ex.Message} , 异常类型: {ex.GetType()}, 堆栈信息: {ex.StackTrace}");
                // Rethrowing makes StartRecord report the failure and skip adding the session to
                // recordMap.
                throw;
            }
        }

        /// <summary>
        /// 云端保存
        /// </summary>
        /// <param name="recordParam"></param>
        public void CloudSave(RecordParam recordParam, string uniqueKey)
        {
            // 是否需要视频上传，如果需要，那么就创建视频上传地址
            string saveType = DBUtil.GetValue("2", "saveType");
            // 不保存到本地
            if (!"2".Equals(saveType))
            {
                // Builds the remote path <sid or default>/<yyyy-MM-dd>/<uniqueKey><suffix>, e.g.
                // default/<date>/abc.mp4; when saveType is "2", its default, this method sets no
                // upload path.
                string pSid = string.IsNullOrEmpty(PrintServer.sid) ? "default" : PrintServer.sid;
                string videoType = DBUtil.GetValue("0", "videoFormat");
                _ = this.videoFormatTypeMap.TryGetValue(videoType, out VideoFormatVo? formatVo);
                string uploadFilePath = pSid + "/" + DateTime.Today.ToString("yyyy-MM-dd") + "/" + uniqueKey + formatVo.VideoFormatSuffix;
                recordParam.uploadFilePath = uploadFilePath;
            }
        }

        /// <summary>
        /// 开始录制视频
        /// </summary>
        /// <param name="recordParam"></param>
        /// <param name="resp"></param>
        public void StartRecord(RecordParam recordParam, ref Dictionary<string, object> resp)
        {
            // Start runs first for every type, so the device is running and the watermark set
            // before the duplicate checks below.
            try
            {
                // 先进行初始化
                Start(recordParam);
                // 作为唯一文件名，用于保存本地存储地址
                string uniqueKey = recordParam.uniqueKey ?? DateTime.Now.Ticks.ToString();
                // ========= 录制开始 ========
                if (recordParam.RecordType == RecordType.Record)
                {
                    // At most one Record session can exist; a second request gets a failed
                    // response and the existing session keeps recording.
                    recordMap.TryGetValue(recordParam.RecordType, out RecordParam? value);
                    if (value != null && value.RecordType == recordParam.RecordType)
                    {
                        resp["message"] = "视频录制正在使用中，请先关闭";
                        resp["status"] = "failed";
                        return;
                    }
                    // 需要本地存储
                    LocalSave(recordParam, uniqueKey);
                    //计算上传地址
                    CloudSave(recordParam, uniqueKey);
                }
                else if (recordParam.RecordType == RecordType.LocalSave)
                {
                    // The same one-per-type rule applies to LocalSave, which writes a file but
                    // gets no timed stop and no upload path.
                    recordMap.TryGetValue(recordParam.RecordType, out RecordParam? value);
                    if (value != null && value.RecordType == recordParam.RecordType)
                    {
                        resp["message"] = "预览录制正在使用中，请先关闭";
                        resp["status"] = "failed";
                        return;
                    }
                    LocalSave(recordParam, uniqueKey);
                }
                else
                {
                    // 预览
                    recordParam.VideoSourcePlayer.VideoSource = videoCaptureDevice;
                }
                // Registering the session is what makes NewFrame write to its writer; for a
                // preview type already present, TryAdd returns false and the new session isn't
                // added.
                recordMap.TryAdd(recordParam.RecordType, recordParam);
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown by LocalSave, ends up here as a failed
                // response, and the session isn't registered.
                Logger.Log($"视频录制失败:{ex.Message} , 异常类型: {ex.GetType()}, 堆栈信息: {ex.StackTrace}");
                resp["message"] = "视频录制失败:" + ex.Message;
                resp["status"] = "failed";
            }
        }

        /// <summary>
        /// 设置视频水印文本
        /// </summary>
        /// <param name="text"></param>
        public void SetWatermarkText(string text)
        {
            // Changes only the text: font, brush and rectangle keep the layout computed for the
            // earlier text, and an empty text stops watermark drawing.
            this.watermarkConfig.Text = text;
        }

        /// <summary>
        /// 设置视频水印配置
        /// </summary>
        public void SetWatermarkConfig(string watermarkLocation, string watermarkFontsize, string watermarkFontColor, string text, int width, int height)
        {
            // 水印参数
            if (watermarkLocation == null) watermarkLocation = DBUtil.GetValue("", "watermarkLocation");
            // Each null argument falls back to its stored setting; the size must parse as an int
            // and is used in pixels, so "16" gives a 16 px bold Arial font.
            if (watermarkFontsize == null) watermarkFontsize = DBUtil.GetValue("16", "watermarkFontSize");
            if (watermarkFontColor == null) watermarkFontColor = DBUtil.GetValue(Color.Black.Name, "watermarkFontColor");
            this.watermarkConfig.Text = text;
            this.watermarkConfig.Font = new Font("Arial", (float)int.Parse(watermarkFontsize), FontStyle.Bold, GraphicsUnit.Pixel);
            // Alpha is forced to 255; a name Color.FromName doesn't know yields all-zero
            // components, which become opaque black here.
            this.watermarkConfig.SolidBrush = new SolidBrush(Color.FromArgb(255, Color.FromName(watermarkFontColor)));
            if ("TopRight".Equals(watermarkLocation))
            {
                //计算文字合适大小
                Size textSize = System.Windows.Forms.TextRenderer.MeasureText(text + "z", watermarkConfig.Font);
                // Worked example, 1280x720 frame with text measuring 500x20: itemWidth = 426 - 40
                // = 386 by integer division, calcNum = ceil(500/386) + 1 = 3, calcHeight =
                // ceil(21) * 3 = 63.
                float itemWidth = width / 3 - width / 32;
                // calcNum counts the wrapped text lines plus one for the timestamp line NewFrame
                // draws first; Max(2, …) keeps room for at least two lines, and 1.05 adds 5% line
                // spacing. The measured text carries an extra "z" as slack.
                int calcNum = (int)Math.Ceiling(textSize.Width / itemWidth) + 1;
                float calcHeight = (float)Math.Ceiling(textSize.Height * 1.05) * (Math.Max(2, calcNum));
                // TopRight narrows the box to short text and sets it 1/32 in from the right edge:
                // x = 1280 - 40 - 386 = 854, y = 720/32 = 22.
                itemWidth = Math.Min(itemWidth, textSize.Width);
                watermarkConfig.Rectangle = new RectangleF(
                    width - width / 32 - itemWidth,
                    height / 32, itemWidth,
                    calcHeight);
            }
            else if ("BottomLeft".Equals(watermarkLocation))
            {
                //计算文字合适大小
                Size textSize = System.Windows.Forms.TextRenderer.MeasureText(text + "z", watermarkConfig.Font);
                float itemWidth = width / 3 - width / 32;
                int calcNum = (int)Math.Ceiling(textSize.Width / itemWidth) + 1;
                float calcHeight = (float)Math.Ceiling(textSize.Height * 1.05) * (Math.Max(2, calcNum));
                // BottomLeft keeps the full third-width box and lifts it by its own height: y =
                // 720 - 22 - 63 = 635 in the example above.
                watermarkConfig.Rectangle = new RectangleF(width / 32, height - height / 32 - calcHeight, width / 3 - width / 32, calcHeight);
            }
            else if ("BottomRight".Equals(watermarkLocation))
            {
                //计算文字合适大小
                Size textSize = System.Windows.Forms.TextRenderer.MeasureText(text + "z", watermarkConfig.Font);
                float itemWidth = width / 3 - width / 32;
                int calcNum = (int)Math.Ceiling(textSize.Width / itemWidth) + 1;
                float calcHeight = (float)Math.Ceiling(textSize.Height * 1.05) * (Math.Max(2, calcNum));
                if (calcNum <= 1)
                {
                    itemWidth = textSize.Width;
                }
                // BottomRight uses the full box width above the bottom margin, giving x = 854, y =
                // 635 in the example.
                watermarkConfig.Rectangle = new RectangleF(width - width / 32 - itemWidth, height - height / 32 - calcHeight, itemWidth, calcHeight);
            }
            else if ("Center".Equals(watermarkLocation))
            {
                //计算文字合适大小
                Size textSize = System.Windows.Forms.TextRenderer.MeasureText(text + "z", watermarkConfig.Font);
                // Center uses the middle third with no margin: itemWidth = 426, so calcNum =
                // ceil(500/426) + 1 = 3.
                float itemWidth = width / 3;
                int calcNum = (int)Math.Ceiling(textSize.Width / itemWidth) + 1;
                float calcHeightOne = (float)Math.Ceiling(textSize.Height * 1.05);
                float calcHeight = calcHeightOne * (Math.Max(2, calcNum));
                // The box starts floor(calcNum/2) lines above mid-height, e.g. 360 - 21 * 1 = 339
                // with height 63, which roughly centers the block.
                watermarkConfig.Rectangle = new RectangleF(width / 3, height / 2 - calcHeightOne * (float)Math.Floor(calcNum / 2.0), width / 3, calcHeight);
            }
            else
            {
                // Any other value, including the empty default or a name in different case, gets a
                // top-left box at (40, 22) sized 386 x 218 for 1280x720.
                watermarkConfig.Rectangle = new RectangleF(width / 32, height / 32, width / 3 - width / 32, height / 3 - height / 32);
            }
        }

        /// <summary>
        /// 停止录制
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="resp"></param>
        public void StopRecord(RecordType recordType, ref Dictionary<string, object> resp)
        {
            try
            {
                // 录制结束后执行动作
                resp["url"] = "";
                // Removing the session first means NewFrame stops finding it before its writer
                // closes; a frame already being written is covered by writeLock.
                recordMap.TryRemove(recordType, out RecordParam recordParam);
                if (recordParam == null)
                {
                    // A missing session is reported as failed, with a message only for Record.
                    resp["message"] = recordType == RecordType.Record ? "尚未开始录制，请先开始录制" : "";
                    resp["status"] = "failed";
                    return;
                }
                if (recordType == RecordType.Record || recordType == RecordType.LocalSave)
                {
                    // A manual stop cancels the timed stop; when the timer itself calls this, its
                    // loop has already ended, so the flag changes nothing.
                    if (cancelableTask != null && recordType == RecordType.Record) cancelableTask.Cancel = true;
                    // 关闭存储
                    if (recordParam.writer != null && recordParam.writer.IsOpened)
                    {
                        // Taking the lock NewFrame holds while writing keeps Dispose from
                        // overlapping a Write, and nulling the writer makes later frames skip it.
                        lock (recordParam.writeLock)
                        {
                            recordParam.writer.Dispose();
                            recordParam.writer = null;
                        }
                    }
                    // requestID comes from the caller's resp; the timed stop passes an empty
                    // dictionary, so its uploads get an empty requestId.
                    var requestId = resp.ContainsKey("requestID") ? resp?["requestID"]?.ToString() : string.Empty;
                    // UploadFile returns right away with the link or local path, while the upload
                    // itself continues in the background.
                    resp["url"] = UploadFile(recordParam, requestId);
                }
                else
                {
                    // 停止预览
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Runs on the UI thread through the dispatcher because the player is a UI
                        // control; Invoke blocks until it finishes.
                        if (recordParam.VideoSourcePlayer != null && recordParam.VideoSourcePlayer.IsRunning)
                        {
                            recordParam.VideoSourcePlayer.VideoSource = null;
                        }
                    });
                }
                // 如果没有录制了就关闭摄像头
                if (recordMap.Count == 0 && videoCaptureDevice != null && videoCaptureDevice.IsRunning)
                {
                    // The camera stops only after the last session in recordMap is gone;
                    // SignalToStop and then WaitForStop let the capture loop end before Stop.
                    this.videoCaptureDevice.SignalToStop();
                    this.videoCaptureDevice.WaitForStop();
                    this.videoCaptureDevice.Stop();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and returned as failed, and the session stays removed from
                // recordMap.
                Logger.Log(LogType.ALL, "视频录制失败" + e.StackTrace);
                resp["message"] = "视频结束失败:" + e.Message;
                resp["status"] = "failed";
            }
        }

        /// <summary>
        /// Returns "" when there is no local file, and the local path when no upload path was set.
        /// Otherwise it starts the upload on a background task and returns a link built from
        /// saveType.
        /// </summary>
        private string UploadFile(RecordParam recordParam, string requestId)
        {
            // 生成文件路径
            string url = "";
            if (!String.IsNullOrEmpty(recordParam.localFilePath))
            {
                // The background task uses these local copies, not recordParam itself.
                var tempLocalFilePath = recordParam.localFilePath;
                if (!string.IsNullOrEmpty(recordParam.uploadFilePath))
                {
                    var tempUploadFilePath = recordParam.uploadFilePath;
                    // saveType defaults to "" here but to "2" in CloudSave: with no stored
                    // setting, an upload path gets set, no upload branch matches, and an empty url
                    // comes back.
                    var saveType = DBUtil.GetValue("", "saveType");
                    Task.Run(async () =>
                    {
                        try
                        {
                            string state = "";
                            //百度网盘上传
                            if ("0".Equals(saveType))
                            {
                                state = await BaseApi.UploadBaiduFile(tempUploadFilePath, tempLocalFilePath);
                            }
                            //阿里云上传
                            else if ("1".Equals(saveType))
                            {
                                state = await BaseApi.UploadOssFile(tempUploadFilePath, tempLocalFilePath);
                            }
                            //FTP上传
                            else if ("3".Equals(saveType))
                            {
                                state = await BaseApi.UploadFtpFile(tempUploadFilePath, tempLocalFilePath);
                            }
                            //上传成功则删除本地文件
                            if ("OK".Equals(state) && File.Exists(tempLocalFilePath))
                            {
                                File.Delete(tempLocalFilePath);
                            }
                            else
                            {
                                // 上传失败不能删除，存储本地地址
                                if (!String.IsNullOrEmpty(requestId))
                                {
                                    DBUtil.insertLocalPath(requestId, tempLocalFilePath);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures inside the task are only logged, since the caller already
                            // has its url.
                            Logger.Log($"UploadFile失败" + e.Message);
                        }
                    });
                    // 直接返回云端地址
                    if ("0".Equals(saveType))
                    {
                        // saveType 0 and 1 build a web link from the upload path; 1 also takes the
                        // BucketName and BucketInfoLocation settings as host parts.
                        url = "https://pan.baidu.com/pfile/video?path=/apps/助手/" + tempUploadFilePath;
                    }
                    else if ("1".Equals(saveType))
                    {
                        url = "https://" + DBUtil.GetValue("", "BucketName") + "." + DBUtil.GetValue("", "BucketInfoLocation") + ".aliyuncs.com/" + tempUploadFilePath;
                    }
                    else if ("3".Equals(saveType))
                    {
                        // The FTP link is the remote path UploadFtpFile writes: the user folder and
                        // the upload path after its sid folder.
                        url = "/" + DBUtil.Get("FtpUserName") + tempUploadFilePath.Substring(tempUploadFilePath.IndexOf('/'));
                    }
                }
                else
                {
                    // With no upload path, the caller gets the local file path.
                    url = tempLocalFilePath;
                }
            }
            return url;
        }

        /// <summary>
        /// 赋值视频帧
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            try
            {
                // Null events or frames are skipped, and the outer catch swallows any other error,
                // so no exception leaves this handler.
                if (eventArgs == null || eventArgs.Frame == null) return;
                Bitmap frame = eventArgs.Frame;

                //绘制水印
                if (!String.IsNullOrEmpty(watermarkConfig.Text))
                {
                    // The watermark is drawn into the frame bitmap in place, so every writer below
                    // gets the same marked image.
                    using (Graphics g = Graphics.FromImage(frame))
                    {
                        if (g == null) return;
                        // The current time goes on the first line with the text below it, wrapped
                        // inside Rectangle; this is the extra line SetWatermarkConfig reserves.
                        g.DrawString(DateTime.Now.ToString() + "\r\n" + watermarkConfig.Text, watermarkConfig.Font, watermarkConfig.SolidBrush, watermarkConfig.Rectangle, format);
                    }
                }
                // 允许本地存储再进行保存
                foreach (var item in recordMap)
                {
                    try
                    {
                        IInputOutputArray image = this.BitmapToUMat(frame);
                        lock (item.Value.writeLock)
                        {
                            VideoWriter? videoWriter = item.Value.writer;
                            if (videoWriter != null && videoWriter.IsOpened)
                            {
                                videoWriter.Write(image);
                            }
                        }
                        if (image != null) image.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // A failing session is logged and the loop moves on to the others.
                        Logger.Log(ex.StackTrace);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// 将 Bitmap 对象转换为 UMat
        /// </summary>
        /// <param name="bitmap">The Bitmap object to convert.</param>
        /// <returns>A UMat object representing the bitmap.</returns>
        public IInputOutputArray? BitmapToUMat(Bitmap bitmap)
        {
            // A null bitmap throws before the try, so that error reaches the caller; every other
            // failure returns null.
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap), "Bitmap cannot be null.");
            }
            IInputOutputArray? umat = null;
            BitmapData? bitmapData = null;
            try
            {
                // Create a new UMat with the same size and type as the Bitmap
                switch (bitmap.PixelFormat)
                {
                    // Channel count follows the pixel format: 24bpp gives 3, 32bpp gives 4 and
                    // 8bpp indexed gives 1, all 8-bit; e.g. 1280x720 at 24bpp becomes 720 rows by
                    // 1280 columns by 3 channels.
                    case PixelFormat.Format24bppRgb:
                        umat = !this.isUMAT ? new Mat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 3) : new UMat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 3);
                        break;
                    case PixelFormat.Format32bppArgb:
                    case PixelFormat.Format32bppPArgb:
                        umat = !this.isUMAT ? new Mat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 4) : new UMat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 4);
                        break;
                    case PixelFormat.Format8bppIndexed:
                        umat = !this.isUMAT ? new Mat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 1) : new UMat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 1);
                        break;
                    default:
                        throw new NotSupportedException($"Unsupported pixel format: {bitmap.PixelFormat}");
                }


                // Lock the bits of the bitmap
                bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);

                if (bitmapData == null)
                {
                    throw new InvalidOperationException("Failed to lock bitmap data.");
                }

                // Create a Mat from the bitmap data
                switch (bitmap.PixelFormat)
                {
                    case PixelFormat.Format24bppRgb:
                        // The Image wraps the locked pixels using Stride because rows are padded
                        // to 4 bytes: 1282 pixels at 3 bytes is 3846, stride 3848. CopyTo must
                        // finish before finally unlocks the bits.
                        using (Image<Bgr, byte> imageBgr = new Image<Bgr, byte>(bitmap.Width, bitmap.Height, bitmapData.Stride, bitmapData.Scan0))
                        {
                            imageBgr.Mat.CopyTo(umat);
                        }
                        break;
                    case PixelFormat.Format32bppArgb:
                    case PixelFormat.Format32bppPArgb:
                        using (Image<Bgra, byte> imageBgra = new Image<Bgra, byte>(bitmap.Width, bitmap.Height, bitmapData.Stride, bitmapData.Scan0))
                        {
                            imageBgra.Mat.CopyTo(umat);
                        }
                        break;
                    case PixelFormat.Format8bppIndexed:
                        // Palette indices are copied as single-channel 8-bit values.
                        using (Image<Gray, byte> imageGray = new Image<Gray, byte>(bitmap.Width, bitmap.Height, bitmapData.Stride, bitmapData.Scan0))
                        {
                            imageGray.Mat.CopyTo(umat);
                        }
                        break;
                    default:
                        throw new NotSupportedException($"Unsupported pixel format: {bitmap.PixelFormat}");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unsupported format, disposes the partial result,
                // returns null and switches isUMAT off for good.
                Console.WriteLine("Error converting bitmap to UMat: " + ex.Message);
                if (umat != null) umat.Dispose();
                umat = null;
                isUMAT = false;
            }
            finally
            {
                // Always unlock bits to avoid memory leaks
                if (bitmapData != null)
                {
                    try
                    {
                        // Unlocking runs whether or not the copy worked, and its own errors are
                        // only printed.
                        bitmap.UnlockBits(bitmapData);
                    }
                    catch (Exception cleanupEx)
                    {
                        Console.WriteLine("Error unlocking bitmap: " + cleanupEx.Message);
                    }
                }
            }

            return umat;
        }
    }

}
