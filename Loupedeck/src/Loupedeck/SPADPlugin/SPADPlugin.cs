/*
 * Connects the Loupedeck device to SPAD.neXt over a WebSocket and keeps button and encoder images
 * in step with what SPAD.neXt sends. Load reads or creates pluginconfig.json, hooks the socket
 * events and starts two background loops. One reconnects every 10 seconds while disconnected, and
 * the other turns received image tags into RaiseImageChanged calls every 100 ms. Unload disposes
 * the socket, cancels both loops, waits for them, and then shuts the log queue.
 */
namespace Loupedeck.SPADPlugin
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    using Loupedeck.SPADPlugin.Actions;

    using SPAD.neXt.Globals;

    public class SPADPlugin : Plugin
    {
        public string PluginMainDirectory
        {
            get
            {
                return Path.GetDirectoryName(this.AssemblyFilePath);
            }
        }

        public string PluginConfigurationFile
        {
            get
            {
                return Path.Combine(PluginMainDirectory, "pluginconfig.json");

            }
        }

        /// <summary>
        /// This runs before Load, so PluginLog already has its file and consumer by the time Load
        /// starts logging.
        /// </summary>
        public SPADPlugin()
        {
            PluginLog.Init(this.Log);
            PluginResources.Init(this.Assembly);
        }

        /// <summary>
        /// Starts with the defaults below and is replaced only if pluginconfig.json deserializes.
        /// </summary>
        private SPADPluginConfiguration pluginConfiguration = new SPADPluginConfiguration();
        public class SPADPluginConfiguration
        {
            public string SpadRemoteName { get; set; } = "127.0.0.1";
            public int SpadRemotePort { get; set; } = 28001;
            public int SpadRemoteInstance { get; set; } = 0;
            public string Loglevel { get; set; } = "Info";
        }

        // Indicates if this is a Universal plugin or an Application plugin
        public override Boolean UsesApplicationApiOnly => true;

        // Indicates if this plugin requires a special Admin mode for Windows
        public override Boolean HasNoApplication => true;

        // This method is called when the plugin is loaded.
        // At this stage the plugin metadata are already available.
        public override void Load()
        {
            try
            {
                PluginLog.Info($"Loading cfg={PluginConfigurationFile}");

                // A missing file is created from the current defaults and then read back below
                // like any existing file. If serialization fails, nothing is written and the
                // defaults stay.
                if (!File.Exists(PluginConfigurationFile))
                {
                    if (JsonHelpers.TrySerializeAnyObject(this.pluginConfiguration, out var jstring))
                    {
                        File.WriteAllText(PluginConfigurationFile, jstring);
                    }
                }

                if (File.Exists(PluginConfigurationFile))
                {
                    string data = File.ReadAllText(PluginConfigurationFile);
                    if (JsonHelpers.TryDeserializeAnyObject(data, out SPADPluginConfiguration newCfg))
                    {
                        this.pluginConfiguration = newCfg;
                    }
                }

                // The level name is parsed ignoring case, so "info" or "VERBOSE" work. An unknown
                // name leaves PluginLog.LogLevel unchanged.
                if (Enum.TryParse(this.pluginConfiguration.Loglevel, true, out LogLevels logLevel))
                {
                    PluginLog.LogLevel = logLevel;
                }

                SPADConnectSocket.TextMessageReceived += this.SPADConnectSocket_TextMessageReceived;
                SPADConnectSocket.ConnectionstatusChanged += this.SPADConnectSocket_ConnectionstatusChanged;
                // Status starts as a warning and switches to Normal only after _SpadConnect has
                // connected.
                this.OnPluginStatusChanged(Loupedeck.PluginStatus.Warning, "No Connection to SPAD.neXt");

                // If anything above throws, these lines never run. cancelSource then stays null,
                // and Unload skips cancelling and waiting.
                this.cancelSource = new CancellationTokenSource();
                this.sdkRunnerTask = Task.Run(this._SpadConnect);
                this.sdkUpdateTask = Task.Run(this._ImageUpdates);
            }
            catch (Exception ex)
            {
                PluginLog.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// On disconnect (e false), every stored image is dropped and every registered action is
        /// told to refresh. GetButtonImage then returns null for all tags until SPAD.neXt sends new
        /// images.
        /// </summary>
        private void SPADConnectSocket_ConnectionstatusChanged(WsClient sender, bool e)
        {
            if (!e)
            {
                lock (this.loupeLock)
                {
                    _ButtonImages.Clear();
                    foreach (var imageRegistration in _ButtonImageMap.Values)
                    {
                        imageRegistration.ImageActionCallback?.RaiseImageChanged();
                    }
                }
            }
        }

        private object loupeLock = new object();
        /// <summary>
        /// Holds tags with a newly received image. The socket handler fills it and _ImageUpdates
        /// drains it, both only under loupeLock, and the set keeps one entry per tag however many
        /// images arrived.
        /// </summary>
        private HashSet<string> updateQueue = new HashSet<string>();

        private void _ImageUpdates()
        {
            try
            {
                int forcedUpdate = 0;

                CancellationToken cancelToken = this.cancelSource.Token;
                TimeSpan sleeptime = TimeSpan.FromMilliseconds(100);

                while (!cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        forcedUpdate++;

                        // The set is copied and cleared under the lock, so the callbacks below run
                        // outside it and new tags can be added meanwhile.
                        Queue<string> q = new Queue<string>();
                        lock (this.loupeLock)
                        {
                            if (this.updateQueue.Count > 0)
                            {
                                q = new Queue<string>(this.updateQueue);
                                this.updateQueue.Clear();
                            }
                        }

                        while (q.Count > 0)
                        {
                            string tag = q.Dequeue();
                            if (_ButtonImageMap.TryGetValue(tag, out var imageRegistration))
                            {
                                // The tag stays marked pending until an action fetches the image
                                // through GetButtonImage, which removes the mark.
                                pendingQueue.Add(tag);

                                PluginLog.Verbose($"raising image update {imageRegistration.ClassName} {tag}");
                                imageRegistration.ImageActionCallback?.RaiseImageChanged();
                            }
                            else
                            {
                                // A tag from SPAD.neXt with no registered action is only logged
                                // and is not marked pending.
                                PluginLog.Warning($"{tag}: No registered class");
                            }
                        }

                        // force update every 5s

                        if (forcedUpdate == 5)
                        {
                            // With the 100 ms delay, the counter hits 5 about every half second
                            // plus loop time. Any tag still pending at that point, meaning its
                            // image was never fetched, gets its change raised again.
                            forcedUpdate = 0;

                            var tags = pendingQueue.ToList();
                            pendingQueue.Clear();

                            foreach (string tag in tags)
                            {
                                if (_ButtonImageMap.TryGetValue(tag, out var imageRegistration))
                                {
                                    PluginLog.Info($"raising forced image update {imageRegistration.ClassName} {tag}");
                                    imageRegistration.ImageActionCallback?.RaiseImageChanged();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLog.Verbose(ex.Message);
                    }

                    // On cancellation this Wait throws OperationCanceledException outside the
                    // inner try. The outer catch swallows it and the task ends.
                    Task.Delay(sleeptime).Wait(cancelToken);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-tag entry in _ButtonImageMap. ImageActionCallback is the action whose
        /// RaiseImageChanged is called for that tag.
        /// </summary>
        private class ImageRegistration
        {
            public string ClassName { get; set; }
            public bool IsAdjustment { get; set; }

            public DateTime LastUpdate { get; set; } = DateTime.MinValue;
            public Loupedeck.SPADPlugin.Actions.ISPADImageAction ImageActionCallback { get; set; }
        }

        /// <summary>
        /// The map is static, so registrations made by action constructors are shared across the
        /// plugin. A tag registered twice keeps the last entry.
        /// </summary>
        private static ConcurrentDictionary<string, ImageRegistration> _ButtonImageMap = new ConcurrentDictionary<string, ImageRegistration>();

        internal static void RegisterImageMap(string tag, string handlerActionClass, bool isAdjustmentEncoder, Loupedeck.SPADPlugin.Actions.ISPADImageAction action)
        {
            PluginLog.Verbose($"RegisterImageMap {tag} {handlerActionClass}");

            _ButtonImageMap[tag] = new ImageRegistration()
            {
                ClassName = handlerActionClass,
                IsAdjustment = isAdjustmentEncoder,
                ImageActionCallback = action
            };
        }

        /// <summary>
        /// Parses the message once as a RemoteAction to read Type and Error, then parses it again
        /// as the concrete type named by Type.
        /// </summary>
        private void SPADConnectSocket_TextMessageReceived(WsClient sender, string e)
        {
            if (JsonHelpers.TryDeserializeAnyObject(e, out SPAD.Interfaces.Remote.RemoteAction action))
            {
                if (action.Error != null)
                {
                    PluginLog.Warning($"Received Error for {action.Type}: {action.Error.ErrorMessage} ({action.Error.ErrorCode})");
                }
                else
                {
                    switch (action.Type)
                    {
                        case nameof(SPAD.Interfaces.Remote.RemoteImage):
                            if (JsonHelpers.TryDeserializeAnyObject(e, out SPAD.Interfaces.Remote.RemoteImage imgRsp))
                            {
                                PluginLog.Verbose($"received image for {imgRsp.Tag} Id {imgRsp.Id}");
                                // The latest image replaces any earlier one for the tag. The tag
                                // is then queued, so _ImageUpdates raises the change within about
                                // 100 ms.
                                _ButtonImages[imgRsp.Tag] = imgRsp;
                                _ButtonImageCache.TryRemove(imgRsp.Tag, out var _);
                                lock (this.loupeLock)
                                {
                                    this.updateQueue.Add(imgRsp.Tag);
                                }
                            }
                            break;
                        case nameof(SPAD.Interfaces.Remote.RemoteQueryPages):
                            if (JsonHelpers.TryDeserializeAnyObject(e, out SPAD.Interfaces.Remote.RemoteQueryPages qpRsp))
                            {
                                if (qpRsp.QueryResults != null)
                                {
                                    PluginLog.Verbose(qpRsp.ToString());
                                }
                            }
                            break;
                        default:
                            PluginLog.Warning("Received unkown action " + action.Type);
                            break;
                    }
                }
            }
            else
            {
                PluginLog.Warning("Received unkown message: " + e);
            }
        }

        private static ConcurrentDictionary<string, SPAD.Interfaces.Remote.RemoteImage> _ButtonImages = new ConcurrentDictionary<string, SPAD.Interfaces.Remote.RemoteImage>();

        private static ConcurrentDictionary<string, BitmapImage> _ButtonImageCache = new ConcurrentDictionary<string, BitmapImage>();

        /// <summary>
        /// Holds tags whose change was raised but whose image has not been fetched since. The
        /// forced-update step in _ImageUpdates reads it.
        /// </summary>
        private static SPAD.neXt.Globals.ConcurrentHashSet<string> pendingQueue = new SPAD.neXt.Globals.ConcurrentHashSet<string>();

        /// <summary>
        /// Serializes BitmapImage creation across all callers of GetButtonImage.
        /// </summary>
        private static object bmLock = new object();
        /// <summary>
        /// Builds a fresh BitmapImage from the stored bytes on each call. It returns null for an
        /// empty tag, for a tag with no stored image, or for bytes that fail to decode.
        /// </summary>
        public static BitmapImage GetButtonImage(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                PluginLog.Verbose("GetButtonImage without tag");
                return null;
            }

            // Removing the tag tells _ImageUpdates the image was fetched, so no forced refresh
            // follows.
            pendingQueue.Remove(tag);

            // get the SPAD Bitmap

            if (_ButtonImages.TryGetValue(tag, out var bitmap))
            {
                lock (bmLock)
                {
                    if (BitmapImage.TryCreateFromArray(bitmap.Image, out var image) == true)
                    {
                        PluginLog.Verbose("GetButtonImage success for " + tag + " Id " + bitmap.Id.ToString());
                        return image;
                    }
                    else
                    {
                        PluginLog.Warning("GetButtonImage Create failed for " + tag);
                        return null;
                    }
                }
            }
            else
            {
                PluginLog.Verbose("GetButtonImage without data for " + tag);
                return null;
            }
        }

        internal static WsClient SPADConnectSocket = new WsClient();

        /// <summary>
        /// Messages are dropped without error while disconnected, and nothing keeps them for later
        /// sending.
        /// </summary>
        public static void SendRemoteEvent(SPAD.Interfaces.Remote.RemoteAction remoteEvent)
        {
            if (SPADConnectSocket.IsConnected)
            {
                SPADConnectSocket.SendMessage(JsonHelpers.SerializeAnyObject(remoteEvent));
            }
        }

        private CancellationTokenSource cancelSource;

        private Task sdkRunnerTask;
        private Task sdkUpdateTask;

        // This method is called when the plugin is unloaded
        public override void Unload()
        {
            try
            {
                SPADConnectSocket.Dispose();
                SPADConnectSocket = null;
                if (this.cancelSource != null)
                {
                    // Both loops end when their Delay wait throws on this cancellation, and
                    // WaitAll then returns once both tasks have finished.
                    this.cancelSource.Cancel();
                    Task.WaitAll(this.sdkRunnerTask, this.sdkUpdateTask);
                }

                // Deinit comes after WaitAll, so the two loops have ended before the log queue
                // stops taking messages.
                PluginLog.Deinit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the socket every 10 seconds. When disconnected, it sets the warning status,
        /// connects, asks SPAD.neXt for its pages and sets Normal. A failed connect is logged at
        /// Verbose and retried on the next pass.
        /// </summary>
        private void _SpadConnect()
        {
            try
            {
                CancellationToken cancelToken = this.cancelSource.Token;
                TimeSpan sleeptime = TimeSpan.FromSeconds(10);

                while (!cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        if (!SPADConnectSocket.IsConnected)
                        {
                            this.OnPluginStatusChanged(Loupedeck.PluginStatus.Warning, "No Connection to SPAD.neXt");
                            PluginLog.Debug("Trying to connect to SPAD.neXt");
                            // Blocks this loop until the connect task finishes or cancellation
                            // occurs. The URL is built from the config's host, port and instance.
                            SPADConnectSocket.ConnectAsync($"ws://{this.pluginConfiguration.SpadRemoteName}:{this.pluginConfiguration.SpadRemotePort}/serialapi/73446714-7667-4062-88CA-D68920921DB9/LOUPEDECK/{this.pluginConfiguration.SpadRemoteInstance}", cancelToken).Wait(cancelToken);

                            // Id 1 is set explicitly, replacing the counter value from the
                            // RemoteAction constructor. The reply is handled in the
                            // RemoteQueryPages case of the message handler.
                            SendRemoteEvent(new SPAD.Interfaces.Remote.RemoteQueryPages()
                            {
                                Id = 1
                            });

                            PluginLog.Info("Conection established");
                            this.OnPluginStatusChanged(Loupedeck.PluginStatus.Normal, "Connection established");
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLog.Verbose(ex.Message);
                    }

                    Task.Delay(sleeptime).Wait(cancelToken);
                }
            }
            catch
            {
            }
        }
    }
}
