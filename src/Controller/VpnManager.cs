/*
 * Runs one VPN connection at a time, either through a Shadowsocks controller switched into global
 * mode or through a WireGuard tunnel service that is fed a configuration fetched from an API and
 * decrypted locally. Connect, Disconnect and failed connects each bump a shared operation counter,
 * and every async step re-checks it after each await, so a superseded attempt returns without
 * touching Status or CurrentServer. Status, UploadSpeed and DownloadSpeed raise events on every
 * assignment. Shadowsocks speeds come from the controller's traffic events, smoothed with a moving
 * average, while WireGuard figures come from a background thread that polls the tunnel adapter's
 * peer byte counters. WireGuard starts and stops pass through a one-slot semaphore, and the tunnel
 * and its files are removed when the process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using NLog;
using Obdavex.ApiManager;
using Obdavex.Model;
using Tunnel;

namespace Obdavex.Controller
{
    public class VPNManager : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region 新添加
        // 用户配置目录
        private static readonly string userDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obdavex",
            "Config"
        );
        /// <summary>
        /// Path of the WireGuard configuration written before each tunnel start; the same path
        /// names the tunnel to Tunnel.Service for Add, Remove and GetAdapter.
        /// </summary>
        private static readonly string configFile = Path.Combine(userDirectory, "demobox.conf");
        /// <summary>
        /// Ring log file; it is deleted at construction and at process exit, so each run starts
        /// from an empty log.
        /// </summary>
        private static readonly string logFile = Path.Combine(userDirectory, "log.bin");

        /// <summary>
        /// Shape of the JSON inside the Base64 Shadowsocks string; the property names match the
        /// JSON keys exactly because Json.NET binds them by name.
        /// </summary>
        private class ServerConfigJson
        {
            public string server_ip { get; set; }
            public int server_port { get; set; }
            public string password { get; set; }
            public string method { get; set; }
            public string security { get; set; }
        }

        #endregion

        #region 私有字段

        /// <summary>
        /// Protocol of the active or pending connection; it is set back to None once a stop or a
        /// failed connect finishes.
        /// </summary>
        public VPNType CurrentVPNType { get; private set; }
        private readonly ShadowsocksController _controller;
        /// <summary>
        /// Configuration taken from the controller at construction; each Shadowsocks load edits it
        /// in place and then saves it back through the controller.
        /// </summary>
        private Configuration _modifiedConfiguration;
        #endregion
        /// <summary>
        /// 上传速度（向连接方向发送数据）
        /// </summary>
        private string _uploadSpeed = "0Bps";

        /// <summary>
        /// 下载速度（从连接方向接受数据）
        /// </summary>
        private string _downloadSpeed = "0 Bps";

        // 平滑处理字段
        private double _smoothedInbound = 0;
        private double _smoothedOutbound = 0;
        /// <summary>
        /// Weight of the newest sample in the moving average: with 0.2, a jump from 0 to a steady
        /// 1000 B/s reads 200, then 360, then 488.
        /// </summary>
        private double _smoothingFactor = 0.2; // 平滑系数 (0.1 - 0.3 较好)
        /// <summary>
        /// The setter raises UploadSpeedChanged on every assignment, even when the value is
        /// unchanged, on the assigning thread, which may be the background transfer thread.
        /// </summary>
        public string UploadSpeed
        {
            get => _uploadSpeed;
            set
            {
                _uploadSpeed = value;
                UploadSpeedChanged?.Invoke(_uploadSpeed);
            }
        }
        /// <summary>
        /// Same event behaviour as UploadSpeed, for the download figure.
        /// </summary>
        public string DownloadSpeed
        {
            get => _downloadSpeed;
            set
            {
                _downloadSpeed = value;
                DownloadSpeedChanged?.Invoke(_downloadSpeed);
            }
        }
        public event Action<string> UploadSpeedChanged;
        public event Action<string> DownloadSpeedChanged;
        #region 更新产生期异动

        private VPNStatus _status = VPNStatus.Disconnected;
        /// <summary>
        /// Each assignment raises StatusChanged synchronously, so handlers run inside Connect,
        /// Disconnect or their async continuations before the next step executes.
        /// </summary>
        public VPNStatus Status
        {
            get => _status;
            private set
            {
                _status = value;
                StatusChanged?.Invoke(this, _status);
            }
        }
        #endregion
        #region WireGuard
        /// <summary>
        /// 密钥，用于解密 WireGuard 配置响应。
        /// </summary>
        private const string WireGuardConfigEncryptionKey = "YOUR_WIREGUARD_CONFIG_KEY";


        /// <summary>
        /// Ring logger over logFile, read by tailLog from a running offset.
        /// </summary>
        private Tunnel.Ringlogger log;
        private Thread logPrintingThread;
        private Thread transferUpdateThread;
        /// <summary>
        /// Loop flag shared by both background threads; it is volatile so that a false written by
        /// Stop is seen by their loops without locking.
        /// </summary>
        volatile bool threadsRunning = false;
        bool connected = false;
        #endregion

        #region Shadowsocks配置模块

        /// <summary>
        /// Decodes a URL-safe or standard Base64 JSON server description and installs it as server
        /// 0 with a free local port. It saves through the controller off the calling thread, then
        /// switches to global mode unless a newer operation has started.
        /// </summary>
        public async Task LoadShadowsocksConfigAsync(string base64Config, int operationVersion)
        {
            try
            {
                base64Config = base64Config.Trim();
                // Maps the URL-safe alphabet back to standard Base64 and restores stripped
                // padding: a 6-character input gets == to reach 8, and a 7-character one gets =. A
                // remainder of 1 is left as is and fails decoding.
                base64Config = base64Config.Replace('-', '+').Replace('_', '/');
                switch (base64Config.Length % 4)
                {
                    case 2: base64Config += "=="; break;
                    case 3: base64Config += "="; break;
                }

                // 解码 Base64
                byte[] base64Bytes = Convert.FromBase64String(base64Config);
                string json = Encoding.UTF8.GetString(base64Bytes);

                // 解析 JSON
                var serverConfig = JsonConvert.DeserializeObject<ServerConfigJson>(json)
                    ?? throw new Exception("Invalid server config JSON");

                // 构造新的 Server 对象并替换第一个配置
                var server = new Server
                {
                    server = serverConfig.server_ip,
                    server_port = serverConfig.server_port,
                    password = serverConfig.password,
                    method = serverConfig.method,
                    remarks = "server_ss",
                    timeout = 600,
                    plugin = null,
                    plugin_opts = null,
                    plugin_args = null,
                    group = "Imported"
                };
                // Overwrites only the first entry, so the configuration must already hold at least
                // one server; any other entries are kept.
                _modifiedConfiguration.configs[0] = server;

                int localPort = ResolveAvailableShadowsocksLocalPort();
                // Validation runs before the port is stored, so a rejected port leaves localPort
                // unchanged.
                Configuration.CheckLocalPort(localPort);
                _modifiedConfiguration.localPort = localPort;
                _modifiedConfiguration.portableMode = true;  // 标记为可移动模式

                // Saving and selecting run on the thread pool; SelectServerIndex(0) makes the
                // server just written the active one.
                await Task.Run(() =>
                {
                    _controller.SaveServers(
                        _modifiedConfiguration.configs,
                        _modifiedConfiguration.localPort,
                        _modifiedConfiguration.portableMode
                    );
                    _controller.SelectServerIndex(0);
                });

                // If a newer Connect or Disconnect bumped the version during the save, global mode
                // is not turned on for this stale request.
                if (!IsOperationCurrent(operationVersion)) return;

                SetGlobalMode();
            }
            catch (FormatException ex)
            {
                // Only Base64 errors are wrapped; JSON errors and the invalid-config exception
                // propagate unchanged.
                throw new Exception("Invalid Base64 Shadowsocks configuration", ex);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 声明状态变更事件
        /// </summary>
        public event EventHandler<VPNStatus> StatusChanged;

        /// <summary>
        /// 声明活动服务器的句柄
        /// </summary>
        public ServerInfo CurrentServer { get; private set; }
        /// <summary>
        /// Returns 1080 when that port can be bound on loopback. Otherwise it asks the OS for an
        /// ephemeral port by binding port 0 and reading back the assigned number.
        /// </summary>
        private static int ResolveAvailableShadowsocksLocalPort()
        {
            // Prefer port 1080; otherwise let the system pick a free loopback port.
            if (IsTcpPortAvailable(1080))
            {
                return 1080;
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                listener.Start();
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            finally
            {
                // The listener is stopped before returning, so the port is free again for the
                // Shadowsocks listener to bind.
                listener.Stop();
            }
        }

        /// <summary>
        /// Probes the port by binding a loopback listener and releasing it at once; a
        /// SocketException, such as address already in use, means unavailable.
        /// </summary>
        private static bool IsTcpPortAvailable(int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    return true;
                }
                finally
                {
                    listener.Stop();
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// One-slot gate that keeps tunnel service Add and Remove calls from overlapping on the
        /// shared configFile.
        /// </summary>
        private readonly SemaphoreSlim _wireGuardTunnelGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Takes the controller's current configuration, subscribes to its events, and prepares the
        /// config directory and a fresh ring log. It creates both background threads but does not
        /// start them.
        /// </summary>
        public VPNManager(ShadowsocksController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _modifiedConfiguration = controller.GetCurrentConfiguration();

            // 初始化状态
            Status = VPNStatus.Disconnected;
            _controller.Errored += controller_Errored;
            _controller.TrafficChanged += controller_TrafficChanged;
            _controller.EnableGlobalChanged += controller_EnableGlobalChanged;
            // The directory must exist before the ring log below is created inside it.
            makeConfigDirectory();

            try
            {
                File.Delete(logFile);
            }
            catch
            {
                // Expected if the file does not exist
            }
            log = new Tunnel.Ringlogger(logFile, "GUI");
            logPrintingThread = new Thread(tailLog);
            transferUpdateThread = new Thread(tailTransfer);
        }
        private void controller_EnableGlobalChanged(object sender, EventArgs e)
        {
            var status = _controller.GetCurrentConfiguration().global ? VPNStatus.Connecting : VPNStatus.Disconnected;
        }

        private void controller_Errored(object sender, ErrorEventArgs e)
        {
        }
        /// <summary>
        /// Runs on each controller traffic event. It sums the per-second samples held in the
        /// controller's queue, averages them over the queue length, and folds the averages into the
        /// moving averages.
        /// </summary>
        private void controller_TrafficChanged(object sender, EventArgs e)
        {
            if (CurrentVPNType != VPNType.Shadowsocks) return;
            // Skips the update while disconnected or in transition, and the smoothed values keep
            // their last state across these gaps.
            if (Status == VPNStatus.Disconnected || Status == VPNStatus.Disconnecting || Status == VPNStatus.Connecting) return;


            // 计算平均速度
            long rawInbound = 0;
            long rawOutbound = 0;

            // Locks the queue object itself while enumerating it, which keeps out writers that
            // lock the same object.
            lock (_controller.trafficPerSecondQueue)
            {
                foreach (var stat in _controller.trafficPerSecondQueue)
                {
                    rawInbound += stat.inboundIncreasement;
                    rawOutbound += stat.outboundIncreasement;
                }
            }

            // 原始平均值
            double rawInboundAvg = (double)rawInbound / _controller.trafficPerSecondQueue.Count;
            double rawOutboundAvg = (double)rawOutbound / _controller.trafficPerSecondQueue.Count;

            // 应用指数移动平均 (EMA) 平滑
            _smoothedInbound = (_smoothedInbound * (1 - _smoothingFactor)) + (rawInboundAvg * _smoothingFactor);
            _smoothedOutbound = (_smoothedOutbound * (1 - _smoothingFactor)) + (rawOutboundAvg * _smoothingFactor);

            // 更新属性（使用平滑后的值）
            UploadSpeed = formatBytes((ulong)_smoothedOutbound) + "/s";
            DownloadSpeed = formatBytes((ulong)_smoothedInbound) + "/s";
        }

        /// <summary>
        /// Stops the background threads only on the first call; later calls only suppress
        /// finalization again.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                Stop();
                disposed = true;
            }
            GC.SuppressFinalize(this);
        }
        private bool disposed = false;  // 防止重复释放
        #region log相关模块
        /// <summary>
        /// Starts only the transfer polling thread and hooks process exit for cleanup. A Thread can
        /// be started only once, so a second Start call throws.
        /// </summary>
        public void Start()
        {
            threadsRunning = true;
            transferUpdateThread.Start();
            AppDomain.CurrentDomain.ProcessExit += Application_ApplicationExit;
        }

        public void Stop()
        {
            threadsRunning = false;
            // Interrupt wakes the transfer thread from a sleep, so it sees the cleared flag
            // without waiting out a full second.
            transferUpdateThread.Interrupt();

            // Wait for threads to finish gracefully
            try
            {
                // Join throws for a thread that was never started; the catch absorbs that and any
                // other join failure.
                logPrintingThread.Join();
            }
            catch { /* Thread may already be gone */ }

            try
            {
                transferUpdateThread.Join();
            }
            catch { /* Thread may already be gone */ }
        }
        void makeConfigDirectory()
        {
            Directory.CreateDirectory(userDirectory);
        }
        /// <summary>
        /// Removes the tunnel service registered under configFile, then deletes the log and config
        /// files and ignores any deletion failure.
        /// </summary>
        void Application_ApplicationExit(object sender, EventArgs e)
        {
            Tunnel.Service.Remove(configFile, true);
            try
            {
                File.Delete(logFile);
            }
            catch
            {
                // Expected if the file does not exist
            }
            try
            {
                File.Delete(configFile);
            }
            catch
            {
                // Expected if the file does not exist
            }
        }

        /// <summary>
        /// Polls the ring log every 100 ms. Read advances logOffset, so each call returns only
        /// entries written since the previous read.
        /// </summary>
        void tailLog()
        {
            uint logOffset = 0;
            while (threadsRunning)
            {
                try
                {
                    var lines = log.Read(ref logOffset);
                    foreach (var line in lines)
                    {
                    }
                }
                catch
                {
                    // Ignore log processing errors to prevent thread termination
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Waits until the tunnel adapter for configFile exists. Then, once a second, it sums
        /// received and transmitted bytes across all peers and publishes the sums through
        /// DownloadSpeed and UploadSpeed.
        /// </summary>
        void tailTransfer()
        {
            Tunnel.Driver.Adapter adapter = null;
            while (threadsRunning)
            {
                if (adapter == null)
                {
                    // Retries GetAdapter once a second until it succeeds or the flag is cleared;
                    // an interrupt during this sleep is caught, so the loop re-checks the flag.
                    while (threadsRunning)
                    {
                        try
                        {
                            adapter = Tunnel.Service.GetAdapter(configFile);
                        }
                        catch { try { Thread.Sleep(1000); } catch (ThreadInterruptedException) { } continue; }
                        break;
                    }
                }
                // The adapter is still null here only after the flag was cleared, so continue lets
                // the outer loop exit.
                if (adapter == null)
                    continue;

                // 采集累计流量
                try
                {
                    ulong totalRx = 0, totalTx = 0;
                    var goconfig = adapter.GetConfiguration();
                    // The sums are published as they are read, with no difference taken against
                    // the previous poll.
                    foreach (var peer in goconfig.Peers)
                    {
                        totalRx += peer.RxBytes;
                        totalTx += peer.TxBytes;
                    }
                    // 直接更新 VPNManager 属性，所有订阅者自动触发
                    UploadSpeed = formatBytes(totalTx) ?? "";
                    DownloadSpeed = formatBytes(totalRx) ?? "";
                    Thread.Sleep(1000);
                }
                catch
                {
                    // Any failure, including an interrupt during the one-second sleep, drops the
                    // adapter so it is looked up again; if the flag is cleared, the loop ends
                    // instead.
                    adapter = null;
                    continue;
                }
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 and keeps the last unit name. For example,
        /// 1536 gives "1.5 KiB", 500 gives "500 B", and 1048576 gives "1 MiB"; the 0.## format
        /// keeps at most two decimals.
        /// </summary>
        static string formatBytes(ulong bytes)
        {

            decimal displayBytes = (decimal)bytes;
            string suffix = null;
            foreach (var s in new[] { "B", "KiB", "MiB", "GiB", "TiB" })
            {
                suffix = s;
                if (displayBytes < 1024)
                    break;
                displayBytes /= 1024;
            }
            return $"{displayBytes:0.##} {suffix}";
        }
        #endregion
        #region 公开方法

        public async Task<bool> Connect(ServerInfo server, VPNType type)
        {
            // A connect already in progress is refused; a Disconnecting status is not checked
            // here.
            if (Status == VPNStatus.Connecting) return false;
            // Switching protocol tears the old one down first and pauses a second. Reconnecting
            // with the same type skips this and goes straight to the start step.
            if (Status == VPNStatus.Connected && CurrentVPNType != type)
            {
                await Disconnect();
                await Task.Delay(1000);
            }
            // Claims a new operation version; any older in-flight start or stop sees the change
            // and stops before touching state.
            int operationVersion = Interlocked.Increment(ref _operationVersion);
            CurrentVPNType = type;
            CurrentServer = server;
            Status = VPNStatus.Connecting;
            // The chosen server is saved to settings before the attempt, so it stays saved even if
            // connecting fails.
            Properties.Settings.Default.SelectedServer = server;
            Properties.Settings.Default.Save();
            try
            {
                // 根据类型处理不同协议
                switch (type)
                {
                    case VPNType.Shadowsocks:
                        await StartShadowsocksAsync(server, operationVersion);
                        break;
                    case VPNType.WireGuard:
                        await StartWireGuardAsync(server, operationVersion);
                        break;
                }
                // True means the start step returned, not that the link is up. A superseded
                // attempt, or a WireGuard failure handled inside StartWireGuardAsync, also ends
                // here.
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"VPN connection failed for {type}: {ex}");
                // Only an attempt that is still current rolls back; bumping the version again
                // makes any late continuation of this attempt stand down.
                if (IsOperationCurrent(operationVersion))
                {
                    Interlocked.Increment(ref _operationVersion);
                    if (type == VPNType.Shadowsocks)
                    {
                        try { ResetGlobalMode(); } catch (Exception) { }
                    }
                    CurrentVPNType = VPNType.None;
                    CurrentServer = null;
                    Status = VPNStatus.Disconnected;
                }
                return false;
            }
        }
        public async Task Disconnect()
        {
            // Stopping twice is a no-op; Connecting is not excluded, so a disconnect can supersede
            // a pending connect.
            if (Status == VPNStatus.Disconnected || Status == VPNStatus.Disconnecting) return;
            int operationVersion = Interlocked.Increment(ref _operationVersion);
            Status = VPNStatus.Disconnecting;

            try
            {
                switch (CurrentVPNType)
                {
                    case VPNType.Shadowsocks:
                        // StopShadowsocks is not awaited. It switches global mode off at once and
                        // sets Disconnected about 500 ms later, after this method has returned.
                        StopShadowsocks(operationVersion);
                        UploadSpeed = "0Mbps";
                        DownloadSpeed = "0Mbps";
                        break;

                    case VPNType.WireGuard:
                        await StopWireGuardAsync(operationVersion);
                        // Keep proxy setting; do not force reset
                        UploadSpeed = "0Mbps";
                        DownloadSpeed = "0Mbps";
                        break;
                }



            }
            catch (Exception)
            {
                // An exception raised by a stop step leaves Status at Error rather than
                // Disconnected.
                Status = VPNStatus.Error;
            }
        }


        #endregion

        #region WireGuard实现

        /// <summary>
        /// Incremented by every Connect, every Disconnect and every failed Connect; each operation
        /// keeps the value it got and compares it after each await.
        /// </summary>
        private int _operationVersion;

        private bool IsOperationCurrent(int operationVersion)
        {
            // Volatile.Read sees the latest value written by Interlocked.Increment on any thread.
            return operationVersion == Volatile.Read(ref _operationVersion);
        }

        /// <summary>
        /// Races the task against a delay. On timeout it throws, but it does not cancel the task,
        /// which keeps running in the background. On success it awaits the task again, so its
        /// result or exception surfaces.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout)
        {
            Task completedTask = await Task.WhenAny(task, Task.Delay(timeout));
            if (completedTask != task)
                throw new TimeoutException($"Operation timed out after {timeout.TotalSeconds:0} seconds.");

            return await task;
        }

        /// <summary>
        /// Non-generic twin of the overload above, with the same timeout and rethrow behaviour.
        /// </summary>
        private static async Task WithTimeout(Task task, TimeSpan timeout)
        {
            Task completedTask = await Task.WhenAny(task, Task.Delay(timeout));
            if (completedTask != task)
                throw new TimeoutException($"Operation timed out after {timeout.TotalSeconds:0} seconds.");

            await task;
        }

        /// <summary>
        /// Loads the configuration within a 30 s limit, then waits a second before reporting
        /// Connected; every await is followed by a version check.
        /// </summary>
        private async Task StartShadowsocksAsync(ServerInfo server, int operationVersion)
        {
            await WithTimeout(LoadShadowsocksConfigAsync(server.config, operationVersion), TimeSpan.FromSeconds(30));
            if (!IsOperationCurrent(operationVersion)) return;

            await Task.Delay(1000);
            if (!IsOperationCurrent(operationVersion)) return;

            Status = VPNStatus.Connected;
        }
        /// <summary>
        /// Turns global mode off and clears the protocol at once; the server and Status are cleared
        /// only if no newer operation started during the 500 ms wait.
        /// </summary>
        private async void StopShadowsocks(int operationVersion)
        {
            ResetGlobalMode();

            CurrentVPNType = VPNType.None;

            await Task.Delay(500);
            if (!IsOperationCurrent(operationVersion)) return;

            CurrentServer = null;
            Status = VPNStatus.Disconnected;
        }
        /// <summary>
        /// Asks the API for a tunnel configuration for the server's IpID, decrypts it, writes it to
        /// configFile and installs the tunnel service. Each step is guarded by the operation
        /// version.
        /// </summary>
        private async Task StartWireGuardAsync(ServerInfo server, int operationVersion)
        {
            if (Status == VPNStatus.Disconnecting) return;

            try
            {
                if (server == null || string.IsNullOrEmpty(server.IpID))
                    throw new InvalidOperationException("Invalid server (missing IpID).");

                string newIpUuid = server.IpID;

                // 通过 API 获取节点配置
                WireguardConfigResponse apiResponse;
                // A stored config id means a session is on record, so the switch call moves it to
                // the new node instead of opening a second one.
                if (!string.IsNullOrEmpty(AuthSession.ActiveWgConfigUuid))
                {
                    // 如果已有会话，使用切换接口 (无需断开旧转发)
                    apiResponse = await WithTimeout(ApiCalls.WireguardSwitchAsync(newIpUuid, AuthSession.ActiveWgConfigUuid), TimeSpan.FromSeconds(30));
                }
                else
                {
                    // 否则使用连接接口
                    apiResponse = await WithTimeout(ApiCalls.WireguardConnectAsync(newIpUuid), TimeSpan.FromSeconds(30));
                }
                if (!IsOperationCurrent(operationVersion)) return;

                // A null response, an unsuccessful response or a response without data all fail
                // the same way, using the server message when one is given.
                if (apiResponse == null || !apiResponse.Success || apiResponse.Data == null)
                {
                    var err = apiResponse?.Message ?? "Unknown error";
                    logger.Error($"WireGuard configuration request failed: {err}");
                    throw new InvalidOperationException("Failed to get WireGuard config: " + err);
                }

                string wgConfigText = DecryptWireGuardConfig(apiResponse.Data.Config);

                // 更新会话信息
                AuthSession.ActiveWgConfigUuid = apiResponse.Data.ConfigUuid ?? "";
                AuthSession.ActiveWgIpUuid = newIpUuid;

                // 写入配置文件
                string cleanedConfig = wgConfigText.TrimStart('\uFEFF').Trim();
                using (var writer = new StreamWriter(configFile, false, new UTF8Encoding(false)))
                {
                    await writer.WriteAsync(cleanedConfig);
                }

                if (!IsOperationCurrent(operationVersion)) return;
                // The version is checked again after taking the gate, because waiting for a
                // concurrent stop may let a newer operation begin.
                await _wireGuardTunnelGate.WaitAsync();
                try
                {
                    if (!IsOperationCurrent(operationVersion)) return;
                    await Task.Run(() =>
                    {
                        try
                        {
                            // Service.Add blocks, so it runs on the thread pool while the gate is
                            // held.
                            Tunnel.Service.Add(configFile, true);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    });
                }
                finally
                {
                    _wireGuardTunnelGate.Release();
                }

                // One-second settle delay before reporting Connected; a superseded attempt returns
                // here without changing Status.
                await Task.Delay(1000);
                if (!IsOperationCurrent(operationVersion)) return;
                Status = VPNStatus.Connected;
            }
            catch (Exception ex)
            {
                // Failures are logged and, if the attempt is still current, turned into a full
                // stop that ends in Disconnected or Error. The exception is not rethrown, so
                // Connect still returns true.
                logger.Error($"WireGuard local tunnel startup failed: {ex}");

                if (!IsOperationCurrent(operationVersion)) return;
                Status = VPNStatus.Disconnecting;
                await StopWireGuardAsync(operationVersion);
            }
        }

        /// <summary>
        /// Releases the session on the server, removes the tunnel service under the gate, clears
        /// the session ids and deletes configFile. Any failure becomes Error, but only for the
        /// current operation.
        /// </summary>
        private async Task StopWireGuardAsync(int operationVersion)
        {
            try
            {
                // API 断开
                var ipUuid = AuthSession.ActiveWgIpUuid;
                var configUuid = AuthSession.ActiveWgConfigUuid;
                // The server-side release runs only when both ids are known; its result and any
                // failure or 10 s timeout are ignored, so local cleanup goes ahead.
                if (!string.IsNullOrEmpty(configUuid) && !string.IsNullOrEmpty(ipUuid))
                {
                    try
                    {
                        var response = await WithTimeout(ApiCalls.WireguardDisconnectAsync(ipUuid, configUuid), TimeSpan.FromSeconds(10));
                        _ = response;
                    }
                    catch (Exception)
                    {
                    }
                }

                await _wireGuardTunnelGate.WaitAsync();
                try
                {
                    bool stopped = await Task.Run(() =>
                    {
                        try
                        {
                            Tunnel.Service.Remove(configFile, true);
                            return true;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    });

                    // A failed removal skips clearing the session and deleting the file, keeps the
                    // ids, and ends in Error.
                    if (!stopped) throw new InvalidOperationException("WireGuard service cleanup failed.");
                }
                finally
                {
                    _wireGuardTunnelGate.Release();
                }

                // 清理会话
                AuthSession.ActiveWgConfigUuid = "";
                AuthSession.ActiveWgIpUuid = "";

                try { File.Delete(configFile); } catch { }

                // Keep proxy setting intact

                CurrentVPNType = VPNType.None;

                // The protocol is already None, but the server and Status are cleared only if no
                // newer operation began during this wait.
                await Task.Delay(500);
                if (!IsOperationCurrent(operationVersion)) return;

                CurrentServer = null;
                Status = VPNStatus.Disconnected;
            }
            catch (Exception)
            {
                if (IsOperationCurrent(operationVersion)) Status = VPNStatus.Error;
            }
        }

        /// <summary>
        /// 解密 WireGuard 配置响应
        /// </summary>
        private static string DecryptWireGuardConfig(string encryptedBase64)
        {
            // Decodes strict Base64 and XORs each byte with the key bytes repeated cyclically;
            // byte i uses key byte i mod key length, so with a 4-byte key, byte 5 uses key byte 1.
            // It then requires valid UTF-8 text that contains both an [Interface] and a [Peer]
            // section.
            byte[] keyBytes = null;
            byte[] encryptedBytes = null;
            byte[] plainBytes = null;

            try
            {
                keyBytes = Encoding.UTF8.GetBytes(WireGuardConfigEncryptionKey);
                if (keyBytes.Length == 0)
                    throw new InvalidOperationException("WireGuard configuration key is empty.");

                encryptedBytes = StrictBase64Decode(encryptedBase64);
                if (encryptedBytes.Length == 0)
                    throw new InvalidOperationException("Invalid encrypted WireGuard configuration payload.");

                plainBytes = new byte[encryptedBytes.Length];
                for (int i = 0; i < encryptedBytes.Length; i++)
                    plainBytes[i] = (byte)(encryptedBytes[i] ^ keyBytes[i % keyBytes.Length]);

                // The throwing decoder turns invalid byte sequences into a
                // DecoderFallbackException instead of replacement characters.
                string decrypted = new UTF8Encoding(false, true)
                    .GetString(plainBytes)
                    .TrimStart('\uFEFF')
                    .Trim();

                if (decrypted.IndexOf("[Interface]", StringComparison.Ordinal) < 0 ||
                    decrypted.IndexOf("[Peer]", StringComparison.Ordinal) < 0)
                {
                    throw new InvalidOperationException("Decrypted payload is not a valid WireGuard configuration.");
                }

                return decrypted;
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("Invalid encrypted WireGuard configuration payload.", ex);
            }
            catch (DecoderFallbackException ex)
            {
                throw new InvalidOperationException("Decrypted WireGuard configuration is not valid UTF-8.", ex);
            }
            finally
            {
                // The key and plaintext buffers are zeroed on every exit path, success or failure.
                if (keyBytes != null) Array.Clear(keyBytes, 0, keyBytes.Length);
                if (plainBytes != null) Array.Clear(plainBytes, 0, plainBytes.Length);
            }
        }

        /// <summary>
        /// Accepts only standard-alphabet Base64 whose length is a multiple of 4, with at most two
        /// trailing = signs, in canonical form. For example, QQ=A fails because a character other
        /// than = follows the first =.
        /// </summary>
        private static byte[] StrictBase64Decode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length % 4 != 0)
                throw new FormatException("Invalid Base64 value.");

            int firstPaddingIndex = value.IndexOf('=');
            int dataLength = firstPaddingIndex < 0 ? value.Length : firstPaddingIndex;
            int paddingLength = value.Length - dataLength;

            if (paddingLength > 2)
                throw new FormatException("Invalid Base64 padding.");

            for (int i = 0; i < dataLength; i++)
            {
                char c = value[i];
                // The flag is true for the 64 alphabet characters; anything else before the first
                // =, including whitespace or the URL-safe - and _, is rejected.
                bool isPadding = (c >= 'A' && c <= 'Z') ||
                                 (c >= 'a' && c <= 'z') ||
                                 (c >= '0' && c <= '9') ||
                                 c == '+' ||
                                 c == '/';
                if (!isPadding)
                    throw new FormatException("Invalid Base64 value.");
            }

            for (int i = dataLength; i < value.Length; i++)
            {
                if (value[i] != '=')
                    throw new FormatException("Invalid Base64 padding.");
            }

            byte[] decoded = Convert.FromBase64String(value);
            // Re-encoding rejects inputs whose unused trailing bits are not zero: QR== re-encodes
            // as QQ==, so it is rejected.
            if (!string.Equals(Convert.ToBase64String(decoded), value, StringComparison.Ordinal))
                throw new FormatException("Non-canonical Base64 value.");

            return decoded;
        }
        #endregion
        #region 共享内存
        /// <summary>
        /// Sets the controller to enabled and global mode; called only after a Shadowsocks
        /// configuration has been saved and selected.
        /// </summary>
        private void SetGlobalMode()
        {
            // 策略配置
            _controller.ToggleEnable(true);
            _controller.ToggleGlobal(true);
            var configuration = _controller.GetCurrentConfiguration();

        }

        /// <summary>
        /// Reverses SetGlobalMode; called on Shadowsocks stop and on a failed Shadowsocks connect.
        /// </summary>
        private void ResetGlobalMode()
        {
            // 策略配置
            _controller.ToggleEnable(false);
            _controller.ToggleGlobal(false);


            var configuration = _controller.GetCurrentConfiguration();

        }
        #endregion
    }
}
