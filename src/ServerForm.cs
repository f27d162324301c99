/*
 * Sets up the server window's state and runs the clock that starts the game server on its own at
 * 00:00 UTC. The constructor fills the data tables, builds the controls, loads the map and
 * nations, and then waits for Shown before it tries the first start. The precise path narrows in
 * steps: a one-shot timer fires at 23:59 UTC, a per-second poll then hands off at 23:59:59 to a
 * one-millisecond loop, and that loop calls AutoStartServer at 00:00:00. A 60-second poll acts as
 * a fallback. Every step stops once serverStarted or _autoStartExecuted is set, and the player and
 * nation maps are shared under lockObj.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Threading;
using System.Drawing;
using System.IO.Compression;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        // 时间常量
        private const int TimePointsPerRealDay = 32;
        /// <summary>
        /// With 32 points per real day and 4 per game day, eight game days pass in one real day, if
        /// both count the same points.
        /// </summary>
        private const int TimePointsPerGameDay = 4;
        private const int SeasonLength = 90;

        // 服务器相关
        private HttpListener listener;
        /// <summary>
        /// Keyed by nation name, which is the value stored in playerToNation. Both maps are read
        /// and changed only under lockObj in the methods here.
        /// </summary>
        private Dictionary<string, Nation> nations;
        private Dictionary<string, string> playerToNation;
        private System.Threading.Timer gameTimer;
        private readonly object lockObj;
        private DateTime serverStartTime;
        private JavaScriptSerializer serializer;
        private bool serverStarted;
        /// <summary>
        /// Set by CheckAutoStart before it invokes the start, so every other autostart step sees it
        /// and returns early.
        /// </summary>
        private bool _autoStartExecuted;
        private System.Threading.Timer _autoStartTimer;
        /// <summary>
        /// Holds first the one-shot 23:59 timer and then the per-second poll that replaces it. The
        /// poll clears it again when it hands off.
        /// </summary>
        private System.Threading.Timer _preciseAutoStartTimer;
        private double globalTimePoints;
        private List<ScheduledModification> scheduledModifications;

        // 游戏数据结构
        private static Dictionary<int, List<int>> SegmentPatterns;
        private static Dictionary<BuildingType, Dictionary<ResourceType, int>> BuildCosts;
        private static Dictionary<BuildingType, int> BuildDurations;
        private static Dictionary<BuildingType, Action<GameState>> BuildEffects;
        private static Dictionary<ResourceType, int> BaseCollectTime;
        private static Dictionary<ToolType, int> ToolTimeReduction;
        private static Dictionary<ResourceType, Tuple<ResourceType, int, int>> SmeltRecipes;
        private static Dictionary<string, Action<GameState>> MoraleActions;
        private static Dictionary<string, Action<GameState>> PolicyEffects;
        private static Dictionary<string, Tuple<int, Season, bool>> CropData;
        private static Dictionary<BuildingType, Dictionary<ToolType, int>> BuildToolCosts = new Dictionary<BuildingType, Dictionary<ToolType, int>>();
        private static Dictionary<BuildingType, int> BuildMinPopulation = new Dictionary<BuildingType, int>();
        private static Dictionary<BuildingType, Tuple<ResourceType, int>> BuildingProduction = new Dictionary<BuildingType, Tuple<ResourceType, int>>();

        // 化学反应配方
        private static Dictionary<string, Tuple<List<ResourceEntry>, List<ResourceEntry>, int, string>> ChemicalRecipes = 
            new Dictionary<string, Tuple<List<ResourceEntry>, List<ResourceEntry>, int, string>>();
        
        private static Dictionary<string, Tuple<ResourceType, int>> TamingRecipes = 
            new Dictionary<string, Tuple<ResourceType, int>>();

        #region 窗体控件
        private PictureBox mapPictureBox;  // 地图展示控件
        private Button btnNewNation;
        private Button btnSave, btnLoad, btnDeleteNation, btnCompanyManage;
        private Button btnManualStart;
        private Button btnPublishMsg;
        private Button btnPlayerManage;
        private Button btnScheduled;
        private CheckBox chkEditMode;
        private ComboBox cmbNations;
        private Label lblInitStatus; // 增加初始化状态文本
        private ListBox lbNations;
        private TextBox txtLog;
        #endregion

        // 初始化模式下的状态信息
        private bool initializationMode;           // 是否处于初始化模式
        private List<Nation> initNations;            // 待建立国际的列表
        private Nation currentInitNation;          // 当前正在建立的国家

        // DrawMap相关
        private bool hasClosedBoundaries;
        private int[,] regionMap;
        private List<Point>[] regionPixels;
        private int regionCount;
        private int mapWidth;
        private int mapHeight;
        private Bitmap originalMap;
        private Bitmap displayMap;
        private bool isMouseDown;
        private List<Point> currentDrawPoints;
        private Bitmap drawOverlay;
        private FileSystemWatcher mapWatcher;
        private object mapLock;
        
        // SSE相关
        private List<HttpListenerContext> sseClients;
        private object sseLock;

        /// <summary>
        /// The order matters here: the static tables come first, then the controls, the map and
        /// nations, the watcher, and last the autostart hooks.
        /// </summary>
        public ServerForm()
        {
            nations = new Dictionary<string, Nation>();
            playerToNation = new Dictionary<string, string>();
            lockObj = new object();
            // Room for replies that carry a whole territory's points.
            serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            serverStarted = false;
            _autoStartExecuted = false;
            globalTimePoints = 0;
            scheduledModifications = new List<ScheduledModification>();
            initializationMode = true;
            initNations = new List<Nation>();
            currentDrawPoints = new List<Point>();
            mapLock = new object();
            sseClients = new List<HttpListenerContext>();
            sseLock = new object();
            InitializeData();
            InitializeComponent();
            LoadMapAndNations();
            // Armed only once the map is loaded or generated, so the generator's own write of
            // map.png cannot reload the bitmap that is still being analysed.
            InitializeMapWatcher();
            InitializeNations();
            // Autostart waits for Shown because the window handle must exist before the timer
            // callbacks can use this.Invoke. A failed start is only logged, and the precise
            // countdown and the 60-second fallback are still armed.
            this.Shown += (s, e) => { 
                try { 
                    AutoStartServer(); 
                } catch (Exception ex) { 
                    AppendLog("自动启动失败: " + ex.Message); 
                } 
                StartPreciseAutoStartCheck(); 
                _autoStartTimer = new System.Threading.Timer(CheckAutoStart, null, 0, 60000);
            };
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the server keeps
        /// changing the live map.
        /// </summary>
        public Dictionary<string, string> GetPlayerNationMap()
        {
            lock (lockObj)
            {
                return new Dictionary<string, string>(playerToNation);
            }
        }

        /// <summary>
        /// The nation stays and only loses its player, so someone else can take it later. An
        /// unknown id changes nothing and logs nothing.
        /// </summary>
        public void KickPlayer(string playerId)
        {
            lock (lockObj)
            {
                if (playerToNation.ContainsKey(playerId))
                {
                    string nationName = playerToNation[playerId];
                    // The nation may be gone while the player entry remains, so only the mapping
                    // is removed in that case.
                    if (nations.ContainsKey(nationName))
                        nations[nationName].PlayerId = null;
                    playerToNation.Remove(playerId);
                    AppendLog("踢出玩家 " + playerId);
                }
            }
        }

        /// <summary>
        /// Midnight is the start of the next UTC date, so the gap is over 0 and at most 24 hours.
        /// It is exactly 24 only at 00:00:00.0000000, and there the check fails and nothing is
        /// armed. For example, at 10:00 UTC the one-shot timer waits 13h59m, which is 50,340,000
        /// ms, until 23:59.
        /// </summary>
        private void StartPreciseAutoStartCheck()
        {
            if (serverStarted || _autoStartExecuted) return;

            DateTime now = DateTime.UtcNow;
            DateTime midnight = now.Date.AddDays(1).AddHours(0);
            TimeSpan timeUntilMidnight = midnight - now;

            if (timeUntilMidnight.TotalHours < 24 && timeUntilMidnight.TotalHours > 0)
            {
                // Already inside the last minute, so the per-second poll starts at once.
                if (now.Hour == 23 && now.Minute >= 59)
                {
                    StartSecondCheck();
                }
                else
                {
                    DateTime targetTime23_59 = now.Date.AddHours(23).AddMinutes(59).AddSeconds(0);
                    if (now < targetTime23_59)
                    {
                        TimeSpan timeUntil23_59 = targetTime23_59 - now;
                        // The callback runs on a pool thread, so Invoke moves StartSecondCheck
                        // onto the UI thread. The Infinite period makes the timer fire once.
                        _preciseAutoStartTimer = new System.Threading.Timer(_ => {
                            this.Invoke(new Action(() => StartSecondCheck()));
                        }, null, (int)timeUntil23_59.TotalMilliseconds, Timeout.Infinite);
                    }
                    else
                    {
                        StartSecondCheck();
                    }
                }
            }
        }

        private void StartSecondCheck()
        {
            if (serverStarted || _autoStartExecuted) return;
            // This polls every second, starting immediately once the field holds the new timer.
            // At 23:59:59 it hands off to the millisecond loop. If a tick lands on 00:00:00
            // instead, it starts the server directly.
            _preciseAutoStartTimer = new System.Threading.Timer(_ => {
                DateTime now = DateTime.UtcNow;
                // Exact second matching relies on a one-second tick landing within 23:59:59. The
                // 00:00:00 branch catches the case where a tick skips it.
                if (now.Hour == 23 && now.Minute == 59 && now.Second == 59)
                {
                    this.Invoke(new Action(() => StartMillisecondCheck()));
                    // Disposing stops the poll so the millisecond loop alone watches the last
                    // second.
                    _preciseAutoStartTimer.Dispose();
                    _preciseAutoStartTimer = null;
                }
                else if (now.Hour == 0 && now.Minute == 0 && now.Second == 0)
                {
                    this.Invoke(new Action(() => AutoStartServer()));
                    if (_preciseAutoStartTimer != null)
                    {
                        _preciseAutoStartTimer.Dispose();
                        _preciseAutoStartTimer = null;
                    }
                }
            }, null, Timeout.Infinite, 1000);
            _preciseAutoStartTimer.Change(0, 1000);
        }

        /// <summary>
        /// Started at 23:59:59, this loop usually spins for about one second. Sleeping 1 ms keeps
        /// the thread from busy-spinning the core while still reacting within a few milliseconds of
        /// midnight.
        /// </summary>
        private void StartMillisecondCheck()
        {
            if (serverStarted || _autoStartExecuted) return;
            
            ThreadPool.QueueUserWorkItem(_ => {
                // Re-reads the shared flags on each pass, so a start from another path ends the
                // loop without it calling AutoStartServer again.
                while (!serverStarted && !_autoStartExecuted)
                {
                    DateTime now = DateTime.UtcNow;
                    if (now.Hour == 0 && now.Minute == 0 && now.Second == 0)
                    {
                        // Invoke blocks until the UI thread has run the start, and returning then
                        // ends the pool work item.
                        this.Invoke(new Action(() => AutoStartServer()));
                        return;
                    }
                    Thread.Sleep(1);
                }
            });
        }

        private void CheckAutoStart(object state)
        {
            // Checked again on each tick, so the timer keeps firing but does nothing once the
            // server is running.
            if (serverStarted || _autoStartExecuted) return;
            DateTime now = DateTime.UtcNow;
            // The timer ticks every 60 seconds from Shown, so exactly one tick falls within
            // the 00:00 UTC minute. It acts as a coarse fallback to the precise countdown.
            if (now.Hour == 0 && now.Minute == 0)
            {
                // Set before the start runs, so later ticks and the precise loops stop even if
                // AutoStartServer throws inside Invoke.
                _autoStartExecuted = true;
                this.Invoke(new Action(() => AutoStartServer()));
            }
        }
    }
}
