/*
 * Keeps one VedioDevice per video capture device, keyed by its moniker string, and checks settings
 * before passing recording requests to it. Init fills vedioDeviceMap once. StartRecord, StopRecord
 * and SetWatermarkText first require the stored videoOpen flag, then take any missing parameter
 * from stored settings, then call the device. Results go back through resp: a failure sets
 * "message" and status "failed", and the success paths here never set status. The WithoutCheck
 * variants skip the settings checks and only look up the device.
 */
using AForge.Controls;
using AForge.Video;
using AForge.Video.DirectShow;
using Emgu.CV;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft;
using Newtonsoft.Json.Linq;
using XSystem;

namespace print_helper.util
{
    public class VedioDeviceManager
    {
         /// <summary>
         /// Only Init adds entries, and nothing here removes them, so a device attached after Init
         /// is not found.
         /// </summary>
         public static ConcurrentDictionary<string, VedioDevice> vedioDeviceMap = new ConcurrentDictionary<string, VedioDevice>();

        public static void Init()
        {
            try
            {
                VedioUtil.GetVideoDevices().ForEach(videoDevice =>
                {
                    // TryAdd keeps the existing entry for a moniker already present, so calling
                    // Init again leaves running devices in place.
                    vedioDeviceMap.TryAdd(videoDevice.MonikerString, new VedioDevice(videoDevice.MonikerString));
                });
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FILE, "视频录像设备初始化失败");
            }
        }


        public static void StartRecord(RecordParam recordParam, ref Dictionary<string, object> resp)
        {
            // A missing or empty setting counts as false; Convert.ToBoolean accepts only "true" or
            // "false", ignoring case.
            var videoOpen = Convert.ToBoolean(String.IsNullOrEmpty(DBUtil.GetValue("", "videoOpen")) ? "false" : DBUtil.GetValue("", "videoOpen"));
            if (!videoOpen)
            {
                resp["message"] = "未开启视频服务";
                resp["status"] = "failed";
                return;
            }
            var saveType = DBUtil.GetValue("", "saveType");
            if (string.IsNullOrEmpty(saveType))
            {
                resp["message"] = "请配置视频存储授权信息";
                resp["status"] = "failed";
                return;
            }

            // Credentials are checked only for storage types "0", "1" and "3"; any other type goes
            // straight to the device checks.
            switch (saveType)
            {
                //"0":百度云 1：阿里云 3：ftp
                case "0":
                    if (string.IsNullOrEmpty(DBUtil.GetValue("", "baiduCode")))
                    {
                        resp["message"] = "百度云授权失败，请在助手端完成百度云授权";
                        resp["status"] = "failed";
                        return;
                    }
                    break;
                case "1":
                    if (string.IsNullOrEmpty(DBUtil.GetValue("", "AccessKeyId")))
                    {
                        resp["message"] = "阿里云授权失败，请在助手端完成阿里云授权";
                        resp["status"] = "failed";
                        return;
                    }
                    break;
                case "3":
                    if (string.IsNullOrEmpty(DBUtil.GetValue("", "FtpUserName")))
                    {
                        resp["message"] = "FTP授权失败，请在助手端完成FTP授权";
                        resp["status"] = "failed";
                        return;
                    }
                    break;
            }

            // Only null falls back to the stored default; an empty string passes through and then
            // fails the check below.
            recordParam.videoDeviceName = recordParam.videoDeviceName ?? DBUtil.GetValue("", "videoDevice");
            recordParam.videoDeviceConfigIdx = recordParam.videoDeviceConfigIdx ?? DBUtil.GetValue("", "videoDeviceConfig");

            if (string.IsNullOrEmpty(recordParam.videoDeviceName) ||
                string.IsNullOrEmpty(recordParam.videoDeviceConfigIdx))
            {
                resp["message"] = "设备未连接";
                resp["status"] = "failed";
                return;
            }

            // The config index is checked here but not in StartRecordWithoutCheck.
            StartRecordWithoutCheck(recordParam, ref resp);
        }


        public static void StartRecordWithoutCheck(RecordParam recordParam, ref Dictionary<string, object> resp)
        {
            try
            {
                // A null device name throws here and is reported through the catch below as a
                // device failure.
                vedioDeviceMap.TryGetValue(recordParam.videoDeviceName, out VedioDevice vedioDevice);
                if (vedioDevice == null)
                {
                    resp["message"] = "设备未配置，请在配置页面配置";
                    resp["status"] = "failed";
                    return;
                }
                vedioDevice.StartRecord(recordParam, ref resp);
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FILE, "视频设备操作失败: " + e.StackTrace);
                resp["message"] = "视频设备操作失败: " + e.Message;
                resp["status"] = "failed";
            }
        }


        /// <summary>
        /// Both paths are read from resp itself, so the caller puts the inputs into the same
        /// dictionary that receives the result.
        /// </summary>
        public static void ftpDownloadVideo(ref Dictionary<string, object> resp)
        {
            try
            {
                resp.TryGetValue("localFilePath",out string localFilePath);
                resp.TryGetValue("remoteFilePath",out string remoteFilePath);
                // The local path must be absolute; a relative path like "videos\a.mp4" is
                // rejected.
                if (string.IsNullOrEmpty(localFilePath) ||
                !System.IO.Path.IsPathRooted(localFilePath))
                {
                    resp["message"] = $"参数本地地址为非法地址";
                    resp["status"] = "failed";
                    return;
                }


                if (string.IsNullOrEmpty(remoteFilePath))
                {
                    resp["message"] = $"ftp文件地址为空";
                    resp["status"] = "failed";
                    return;
                }

                var ftpAddress = DBUtil.Get("FtpAddress");
                if (string.IsNullOrEmpty(ftpAddress)) {
                    resp["message"] = $"FTP配置信息为空";
                    resp["status"] = "failed";
                    return;
                }
               
                // Only the address is required; the user name, password and port are passed on
                // even when empty.
                var ftpUserName = DBUtil.Get("FtpUserName");
                var ftpPassWord = DBUtil.Get("FtpPassWord");
                var ftpPort = DBUtil.Get("FtpPort");
               
                string filePath= print_helper.api.BaseApi.FtpDownloadVideo(ftpAddress,ftpPort,ftpUserName,ftpPassWord, remoteFilePath, localFilePath);
                if (string.IsNullOrEmpty(filePath))
                {
                    resp["message"] = $"文件路径读取失败，请检查FTP服务器";
                    resp["status"] = "failed";
                    return;
                }
                // Success sets message and url but adds no status key.
                resp["message"] = $"下载成功";
                resp["url"] = filePath;
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FILE, "视频设备操作失败: " + e.StackTrace);
                resp["message"] = "下载失败: " + e.Message;
                resp["status"] = "failed";
            }
        }


        public static void SetWatermarkText(string text, ref Dictionary<string, object> resp, string videoDevice = null)
        {
            var videoOpen = Convert.ToBoolean(String.IsNullOrEmpty(DBUtil.GetValue("", "videoOpen")) ? "false" : DBUtil.GetValue("", "videoOpen"));
            if (!videoOpen)
            {
                resp["message"] = "未开启视频服务";
                resp["status"] = "failed";
                return;
            }

            // An explicit device name wins, and only null falls back to the stored device.
            videoDevice = videoDevice ?? DBUtil.GetValue("", "videoDevice");
            if (string.IsNullOrEmpty(videoDevice))
            {
                resp["message"] = "设备未连接";
                resp["status"] = "failed";
                return;
            }

            // The name must be a moniker that Init registered; on success resp is left untouched.
            if (!vedioDeviceMap.ContainsKey(videoDevice))
            {
                resp["message"] = "设备还未开始录制，请先开始";
                resp["status"] = "failed";
                return;
            }
            vedioDeviceMap.TryGetValue(videoDevice, out VedioDevice vedioDevice);
            if (vedioDevice == null)
            {
                resp["message"] = "设备未配置，请在配置页面配置";
                resp["status"] = "failed";
                return;
            }
            vedioDevice.SetWatermarkText(text);
        }


        /// <summary>
        /// An exception in the checks below is only logged and leaves resp unchanged;
        /// StopRecordWithoutCheck catches its own errors and writes them to resp.
        /// </summary>
        public static void StopRecord(RecordParam recordParam, ref Dictionary<string, object> resp)
        {
            try
            {
                var videoOpen = Convert.ToBoolean(String.IsNullOrEmpty(DBUtil.GetValue("", "videoOpen")) ? "false" : DBUtil.GetValue("", "videoOpen"));
                if (!videoOpen)
                {
                    resp["message"] = "未开启视频服务";
                    resp["status"] = "failed";
                    return;
                }
                // Unlike StartRecord, stopping checks neither the storage settings nor the config
                // index.
                recordParam.videoDeviceName = recordParam.videoDeviceName ?? DBUtil.GetValue("", "videoDevice");
                if (string.IsNullOrEmpty(recordParam.videoDeviceName))
                {
                    resp["message"] = "设备未连接";
                    resp["status"] = "failed";
                    return;
                }

                StopRecordWithoutCheck(recordParam, ref resp);
            }
            catch (Exception e) {
                Logger.Log("视频结束失败StopRecord");
            }
        }

        public static void StopRecordWithoutCheck(RecordParam recordParam, ref Dictionary<string, object> resp)
        {
            try
            {
                vedioDeviceMap.TryGetValue(recordParam.videoDeviceName, out VedioDevice vedioDevice);
               
                if (vedioDevice == null)
                {
                    resp["message"] = "设备未配置，请在配置页面配置";
                    resp["status"] = "failed";
                    return;
                }
                // Only RecordType is passed on; the device decides what stopping means for that
                // type.
                vedioDevice.StopRecord(recordParam.RecordType, ref resp);
            }
            catch (Exception e) {
                Logger.Log("视频结束失败StopRecordWithoutCheck" + e.Message);
                resp["message"] = "视频结束失败: " + e.Message;
                resp["status"] = "failed";
            }
        }
    }

    /// <summary>
    /// Carries the request fields together with per-recording state: the write lock, the player,
    /// the writer and the file paths.
    /// </summary>
    public class RecordParam
    {
        public string videoDeviceName { get; set; }

        public string videoDeviceConfigIdx { get; set; }

        public string uniqueKey { get; set; }

        public string watermarkText { get; set; }
        public string Location { get; set; }
        public string Fontsize { get; set; }
        public string FontColor { get; set; }

        public RecordType RecordType { get; set; }

        /// <summary>
        /// Each RecordParam has its own lock, so locking it serializes only callers that share the
        /// same instance.
        /// </summary>
        public volatile object writeLock = new object();

        public VideoSourcePlayer VideoSourcePlayer { get; set; }

        /// <summary>
        /// Null until a recording assigns a writer.
        /// </summary>
        public VideoWriter writer { get; set; } = null;

        public string localFilePath { get; set; }
        public string uploadFilePath { get; set; }
    }



  


}
