/*
 * Keeps the server window's map, the nations' territory and the map stream to SSE clients in step.
 * The map comes from map.png or is generated at random. It is then analysed in one of two ways,
 * chosen by whether it contains dark line pixels, and the result fills regionMap, regionPixels,
 * regionCount, mapWidth and mapHeight, which the mouse handlers later read. With boundaries, a
 * click gives a whole region to the selected nation. Without them, a dragged outline is closed
 * into a polygon and filled. Either way UpdateMapDisplay repaints the territory colours, mapLock
 * guards originalMap between the file watcher and PNG encoding, and sseLock guards the list of
 * connected stream clients.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using Microsoft.VisualBasic;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        /// <summary>
        /// Places every control at fixed coordinates in a 1300x1000 window and wires the handlers.
        /// The map box zooms its image, so mouse positions have to be converted to image pixels
        /// before indexing regionMap. The edit-mode box starts checked, so territory colours show
        /// and editing is possible right after start-up.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "国家争霸赛 服务器端";
            this.Size = new Size(1300, 1000);
            this.StartPosition = FormStartPosition.CenterScreen;

            // 地图显示框
            mapPictureBox = new PictureBox();
            mapPictureBox.Location = new Point(10, 10);
            mapPictureBox.Size = new Size(864, 720);
            mapPictureBox.BorderStyle = BorderStyle.FixedSingle;
            mapPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            mapPictureBox.BackColor = Color.Green; // 确保陆地颜色是清晰的绿色
            mapPictureBox.MouseClick += MapPictureBox_MouseClick;
            mapPictureBox.MouseDown += MapPictureBox_MouseDown;
            mapPictureBox.MouseMove += MapPictureBox_MouseMove;
            mapPictureBox.MouseUp += MapPictureBox_MouseUp;

            // 按钮和控件
            btnNewNation = new Button { Text = "新建国家", Location = new Point(884, 10), Size = new Size(100, 30) };
            btnNewNation.Click += BtnNewNation_Click;

            cmbNations = new ComboBox { Location = new Point(884, 50), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbNations.SelectedIndexChanged += CmbNations_SelectedIndexChanged;

            btnDeleteNation = new Button { Text = "删除国家", Location = new Point(1044, 50), Size = new Size(100, 30) };
            btnDeleteNation.Click += BtnDeleteNation_Click;

            lbNations = new ListBox { Location = new Point(884, 90), Size = new Size(260, 200) };
            lbNations.DoubleClick += LbNations_DoubleClick; // 双击查看详情

            btnSave = new Button { Text = "保存", Location = new Point(884, 300), Size = new Size(60, 30) };
            btnSave.Click += BtnSave_Click;
            btnLoad = new Button { Text = "加载", Location = new Point(954, 300), Size = new Size(60, 30) };
            btnLoad.Click += BtnLoad_Click;
            btnCompanyManage = new Button { Text = "公司管理", Location = new Point(1024, 300), Size = new Size(80, 30) };
            btnCompanyManage.Click += BtnCompanyManage_Click;

            btnManualStart = new Button { Text = "手动启动服务器", Location = new Point(884, 340), Size = new Size(120, 30) };
            btnManualStart.Click += BtnManualStart_Click;
            btnPublishMsg = new Button { Text = "发布消息", Location = new Point(1010, 340), Size = new Size(80, 30) };
            btnPublishMsg.Click += BtnPublishMessage_Click;
            btnPlayerManage = new Button { Text = "玩家管理", Location = new Point(884, 380), Size = new Size(80, 30) };
            btnPlayerManage.Click += BtnPlayerManage_Click;
            btnScheduled = new Button { Text = "预定修改", Location = new Point(970, 380), Size = new Size(80, 30) };
            btnScheduled.Click += BtnScheduled_Click;

            // 编辑模式复选框
            chkEditMode = new CheckBox { Text = "编辑模式", Location = new Point(1060, 380), Size = new Size(80, 25), Checked = true };
            chkEditMode.CheckedChanged += (s, e) => UpdateMapDisplay();  // 切换显隐

            lblInitStatus = new Label { Location = new Point(884, 420), Width = 260, Height = 40,
                                        Text = "初始化: 检测到边界? 请等待..." };
            txtLog = new TextBox {
                Location = new Point(884, 460), Size = new Size(260, 350),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
            };

            this.Controls.AddRange(new Control[] {
                mapPictureBox, btnNewNation, cmbNations, btnDeleteNation, lbNations,
                btnSave, btnLoad, btnCompanyManage, btnManualStart, btnPublishMsg,
                btnPlayerManage, btnScheduled,chkEditMode,lblInitStatus, txtLog
            });
        }

        /// <summary>
        /// Shows a modal editor over scheduledModifications and passes the current nation names as
        /// the set of keys it may use.
        /// </summary>
        private void BtnScheduled_Click(object sender, EventArgs e)
        {
            ScheduledEditForm form = new ScheduledEditForm(scheduledModifications, nations.Keys);
            form.ShowDialog(this);
        }

        /// <summary>
        /// 编辑模式开关不仅要隐藏/显示标色，还要刷新地图
        /// </summary>
        private void UpdateMapDisplay()
        {
            // displayMap 基于原始地图图像克隆，然后根据编辑模式绘制国家颜色
            if (originalMap == null) return;
            // Each repaint starts from a fresh copy of originalMap, so a pixel taken away from a
            // nation loses its colour rather than keeping a colour from an earlier repaint.
            Bitmap newDisplay = new Bitmap(originalMap);
            if (chkEditMode.Checked)
            {
                // Where nations share a pixel, the one later in initNations paints last; the click
                // and drag handlers remove overlaps, so normally each pixel has a single owner.
                foreach (var nation in initNations)
                {
                    foreach (var point in nation.Territory)
                    {
                        // Territory points come from an earlier analysis, so this check stops
                        // points beyond a smaller, reloaded map from throwing.
                        if (point.X >= 0 && point.X < newDisplay.Width && point.Y >= 0 && point.Y < newDisplay.Height)
                            newDisplay.SetPixel(point.X, point.Y, nation.Color);
                    }
                }
            }
            // The new image is attached before the old display bitmap is disposed, so the
            // PictureBox is not left pointing at a disposed image; on the first call displayMap is
            // null and nothing is disposed.
            mapPictureBox.Image = newDisplay;
            if (displayMap != null) displayMap.Dispose();
            displayMap = newDisplay;
        }

        private void BtnPlayerManage_Click(object sender, EventArgs e)
        {
            PlayerManagementForm form = new PlayerManagementForm(this);
            form.ShowDialog(this);
        }

        /// <summary>
        /// The list is static, so every form instance shares it; adds take its lock so they are
        /// serialized with any other code that locks the same list.
        /// </summary>
        private static List<string> _messages = new List<string>(); // 保存发布的消息
        private void BtnPublishMessage_Click(object sender, EventArgs e)
        {
            // InputBox returns an empty string when cancelled, so cancelling publishes nothing.
            string msg = Microsoft.VisualBasic.Interaction.InputBox("输入要发布的消息", "系统消息", "");
            if (!string.IsNullOrEmpty(msg))
            {
                lock (_messages)
                {
                    // Entries carry the local time as hours:minutes:seconds, e.g. "[14:05:09]
                    // hello".
                    _messages.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
                }
                AppendLog("已发布消息: " + msg);
            }
        }

        private void InitializeNations()
        {
            // Both dictionaries are replaced, so anything held earlier is dropped.
            nations = new Dictionary<string, Nation>();
            playerToNation = new Dictionary<string, string>();
        }

        /// <summary>
        /// 初始化 FileSystemWatcher，监听 map.png 文件的变化
        /// </summary>
        private void InitializeMapWatcher()
        {
            // Only map.png in the current directory is watched; the handlers also open it by the
            // relative name, so both resolve against the current directory.
            mapWatcher = new FileSystemWatcher();
            mapWatcher.Path = Directory.GetCurrentDirectory();
            mapWatcher.Filter = "map.png";
            mapWatcher.EnableRaisingEvents = true;
            // A single save can raise Changed more than once; each event reloads the map again,
            // one at a time under mapLock.
            mapWatcher.Changed += OnMapFileChanged;
            mapWatcher.Created += OnMapFileChanged; // 地图文件新建时也触发更新
            mapWatcher.Deleted += OnMapFileDeleted;
        }

        /// <summary>
        /// 当地图文件变化时触发，重新加载地图并推送给客户端
        /// </summary>
        private void OnMapFileChanged(object sender, FileSystemEventArgs e)
        {
            // 等待文件完全写入（防止文件正在保存时读取）
            Thread.Sleep(100);
            lock (mapLock)
            {
                try
                {
                    // The file is checked again because it can be deleted between the event and
                    // this point.
                    if (File.Exists("map.png"))
                    {
                        // The copy into a new Bitmap, and the disposal of the image that
                        // Image.FromFile returns, release the file handle, so map.png can be
                        // overwritten again.
                        Bitmap newMap;
                        using (var temp = Image.FromFile("map.png"))
                        {
                            newMap = new Bitmap(temp);
                        }
                        // Watcher events arrive on a thread-pool thread. The swap, the region
                        // analysis and the PictureBox update run on the UI thread because they touch
                        // controls and the fields that the mouse handlers read; the old map is
                        // disposed only once the PictureBox no longer shows it.
                        this.Invoke(new Action(() =>
                        {
                            var oldMap = originalMap;
                            originalMap = newMap;
                            // Detection has to run before analysis because it selects which
                            // analysis fills regionMap; UpdateMapDisplay comes after both because
                            // it reads the new originalMap.
                            hasClosedBoundaries = DetectClosedBoundaries(originalMap);
                            if (hasClosedBoundaries)
                                AnalyzeMapRegions(originalMap);
                            else
                                AnalyzeMapForDrawing(originalMap);
                            UpdateMapDisplay();
                            if (oldMap != null) oldMap.Dispose();
                        }));
                        // 异步推送给所有 SSE 客户端
                        ThreadPool.QueueUserWorkItem(_ => BroadcastMapToAll());
                    }
                }
                catch { /* 文件可能正在保存，忽略，下次重试 */ }
            }
        }

        /// <summary>
        /// 当地图文件删除时触发
        /// </summary>
        private void OnMapFileDeleted(object sender, FileSystemEventArgs e)
        {
        }

        /// <summary>
        /// 处理 SSE 长连接：发送初始地图，然后等待推送
        /// </summary>
        private void HandleMapSSE(HttpListenerContext ctx)
        {
            // Server-sent events are text lines such as "event:" and "data:", and a blank line
            // ends each event.
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.Add("Cache-Control", "no-cache");
            ctx.Response.Headers.Add("Connection", "keep-alive");

            // 加入客户端列表
            lock (sseLock)
            {
                // The client is registered before the first send, so a map change that happens
                // during that send is broadcast to it as well.
                sseClients.Add(ctx);
            }

            // 发送当前地图（如果存在）
            SendMapToClient(ctx);

            // 保持连接直到客户端断开（无限等待）
            try
            {
                // The calling thread stays here for as long as the connection lasts, waking every
                // 15 seconds; a dropped client shows up as an exception from Write, which ends the
                // loop.
                while (true)
                {
                    Thread.Sleep(15000); // 心跳间隔
                    // 检查客户端是否仍然连接
                    if (!ctx.Response.OutputStream.CanWrite)
                        break;
                    // 发送一个注释作为心跳，防止代理超时断开
                    byte[] heartbeat = Encoding.UTF8.GetBytes(": heartbeat\n\n");
                    // SSE lines that begin with ':' are comments, which event-stream clients
                    // ignore.
                    ctx.Response.OutputStream.Write(heartbeat, 0, heartbeat.Length);
                    ctx.Response.OutputStream.Flush();
                }
            }
            catch { /* 客户端已断开 */ }
            finally
            {
                lock (sseLock)
                {
                    // Removal is in finally, so broadcasts stop targeting this context whether the
                    // loop ended by break or by exception.
                    sseClients.Remove(ctx);
                }
                try { ctx.Response.OutputStream.Close(); } catch { }
            }
        }

        /// <summary>
        /// 向单个 SSE 客户端发送当前地图数据
        /// </summary>
        private void SendMapToClient(HttpListenerContext ctx)
        {
            // With no map loaded, a new client gets nothing until the next broadcast.
            if (originalMap == null) return;
            try
            {
                using (var ms = new MemoryStream())
                {
                    // The PNG is encoded while holding mapLock, as in map-image, so a map change
                    // cannot dispose the map during the encoding; the write stays outside the lock.
                    lock (mapLock) { originalMap.Save(ms, ImageFormat.Png); }
                    byte[] imageBytes = ms.ToArray();
                    // Base64 keeps the PNG on a single data line, since raw bytes could contain
                    // newlines that would split the event. Every 3 bytes become 4 characters, so a
                    // 300 KB PNG is sent as about 400 KB.
                    string base64 = Convert.ToBase64String(imageBytes);
                    string eventData = $"event: map\ndata: {base64}\n\n";
                    byte[] data = Encoding.UTF8.GetBytes(eventData);
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.OutputStream.Flush();
                }
            }
            catch { }
        }

        /// <summary>
        /// 向所有已连接的 SSE 客户端广播最新地图
        /// </summary>
        private void BroadcastMapToAll()
        {
            List<HttpListenerContext> clientsCopy;
            lock (sseLock)
            {
                // Clients are sent from a snapshot, so the slow network writes happen outside
                // sseLock and connections can join or leave meanwhile.
                clientsCopy = sseClients.ToList();
            }
            foreach (var client in clientsCopy)
            {
                SendMapToClient(client);
            }
        }      

        // 加载地图
        private void LoadMapAndNations()
        {
            // The relative name is resolved against the current directory.
            string mapFile = "map.png";
            if (File.Exists(mapFile))
            {
                try
                {
                    // The copy is made inside using, so disposing the loaded image releases the
                    // file.
                    using (var file = Bitmap.FromFile(mapFile)) originalMap = new Bitmap(file);
                    hasClosedBoundaries = DetectClosedBoundaries(originalMap);
                    if (hasClosedBoundaries)
                        AnalyzeMapRegions(originalMap);
                    else
                        AnalyzeMapForDrawing(originalMap);
                    // Here the PictureBox shows originalMap itself; the separate display copy is
                    // created the first time UpdateMapDisplay runs.
                    mapPictureBox.Image = originalMap;
                }
                catch { GenerateDefaultMap(); }
            }
            else
            {
                // A default map is generated whenever map.png is missing or fails to load, so
                // originalMap is set on both paths.
                GenerateDefaultMap();
            }
        }

        /// <summary>
        /// Scans column by column and returns at the first pixel whose R, G and B are all 50 or
        /// less, so a single dark pixel anywhere switches the whole map to region mode. Ocean-range
        /// pixels have B of 95 or more, so they never count.
        /// </summary>
        private bool DetectClosedBoundaries(Bitmap bmp)
        {
            for (int x = 0; x < bmp.Width; x++)
            {
                for (int y = 0; y < bmp.Height; y++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R <= 50 && c.G <= 50 && c.B <= 50) // 黑线判定
                        return true;
                }
            }
            return false;
        }
		
		/// <summary>
		/// 当无边界图时，生成一个只有"陆地"和"海洋"的区域图。
		/// 只区分海洋区，所有陆地视为一个大区域，方便服务器端后续分配。
		/// 按住鼠标拖动圈定国家，松开进行分配边界有边界情况不受影响
		/// </summary>
		private void AnalyzeMapForDrawing(Bitmap bmp)
		{
			// These fields are replaced here and read later by the mouse handlers and the polygon
			// fill.
			mapWidth = bmp.Width;
			mapHeight = bmp.Height;
			regionMap = new int[mapWidth, mapHeight];
			bool[,] isOcean = new bool[mapWidth, mapHeight];
			
			for (int x = 0; x < mapWidth; x++)
				for (int y = 0; y < mapHeight; y++)
				{
					Color c = bmp.GetPixel(x, y);
					// Generated sea colour (5,65,180) falls inside this range (R 0–10, G 50–75, B
					// 95–180); Color.Green (0,128,0) does not, so it becomes land.
					if (c.R >= 0 && c.R <= 10 && c.G >= 50 && c.G <= 75 && c.B >= 95 && c.B <= 180)
						isOcean[x, y] = true;
				}
			// 陆地全部标记为 0（单一大区域）
			regionPixels = new List<System.Drawing.Point>[1];
			// Every land pixel goes into this single list in column order; a 2699x2250 map has
			// 6,072,750 pixels, so the list can be very long.
			regionPixels[0] = new List<System.Drawing.Point>();
			for (int x = 0; x < mapWidth; x++)
				for (int y = 0; y < mapHeight; y++)
				{
					if (isOcean[x, y])
						regionMap[x, y] = -1; // 海洋
					else
					{
						regionMap[x, y] = 0;
						regionPixels[0].Add(new System.Drawing.Point(x, y));
					}
				}
				// regionCount is 1 even if the whole map is ocean, in which case region 0 is
				// empty.
				regionCount = 1;
        }

        /// <summary>
        /// Labels each pixel as -2 (unassigned), -1 (ocean) or a region id of 0 or more, then hands
        /// most dark line pixels to the regions next to them.
        /// </summary>
        private void AnalyzeMapRegions(Bitmap bmp)
        {
            mapWidth = bmp.Width;
            mapHeight = bmp.Height;
            regionMap = new int[mapWidth, mapHeight];
            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    regionMap[x, y] = -2; // 未处理

            bool[,] isOcean = new bool[mapWidth, mapHeight];
            bool[,] isBorder = new bool[mapWidth, mapHeight];
            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R >= 0 && c.R <= 10 && c.G >= 50 && c.G <= 75 && c.B >= 95 && c.B <= 180)
                        isOcean[x, y] = true;
                    else if (c.R <= 50 && c.G <= 50 && c.B <= 50)
                        isBorder[x, y] = true;
                }

            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    if (isOcean[x, y]) regionMap[x, y] = -1;

            int nextRegion = 0;
            List<List<System.Drawing.Point>> tempRegions = new List<List<System.Drawing.Point>>();

            // Flood-fills every unlabelled land pixel breadth-first. Pixels are labelled when they
            // are queued, so none is queued twice, and ids are numbered in the order each region's
            // first pixel is met.
            for (int x = 0; x < mapWidth; x++)
            {
                for (int y = 0; y < mapHeight; y++)
                {
                    if (isOcean[x, y] || isBorder[x, y] || regionMap[x, y] != -2) continue;

                    List<System.Drawing.Point> members = new List<System.Drawing.Point>();
                    Queue<System.Drawing.Point> queue = new Queue<System.Drawing.Point>();
                    queue.Enqueue(new System.Drawing.Point(x, y));
                    regionMap[x, y] = nextRegion;

                    while (queue.Count > 0)
                    {
                        var p = queue.Dequeue();
                        members.Add(p);
                        for (int dx = -1; dx <= 1; dx++)
                            for (int dy = -1; dy <= 1; dy++)
                            {
                                // Diagonals and the centre are skipped, leaving the four
                                // orthogonal neighbours; because the fill only moves orthogonally,
                                // a diagonal line one pixel thick still keeps two areas apart.
                                if ((dx != 0 && dy != 0) || (dx == 0 && dy == 0)) continue;
                                int nx = p.X + dx, ny = p.Y + dy;
                                if (nx < 0 || nx >= mapWidth || ny < 0 || ny >= mapHeight) continue;
                                if (isOcean[nx, ny] || isBorder[nx, ny] || regionMap[nx, ny] != -2) continue;
                                regionMap[nx, ny] = nextRegion;
                                queue.Enqueue(new System.Drawing.Point(nx, ny));
                            }
                    }
                    tempRegions.Add(members);
                    nextRegion++;
                }
            }

            // 收集边界像素
            List<System.Drawing.Point> borderPixels = new List<System.Drawing.Point>();
            for (int x = 0; x < mapWidth; x++)
                for (int y = 0; y < mapHeight; y++)
                    if (isBorder[x, y]) borderPixels.Add(new System.Drawing.Point(x, y));

            // A line pixel that touches exactly one region joins it. Its new label is visible to
            // the line pixels checked after it, so a thick line can be absorbed step by step in
            // scan order. Pixels that touch no region stay -2.
            foreach (var bp in borderPixels)
            {
                // 寻找4邻域中哪些非负区域标记存在
                HashSet<int> adjacentRegions = new HashSet<int>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if ((dx != 0 && dy != 0) || (dx == 0 && dy == 0)) continue;
                        int nx = bp.X + dx, ny = bp.Y + dy;
                        if (nx >= 0 && nx < mapWidth && ny >= 0 && ny < mapHeight)
                        {
                            int reg = regionMap[nx, ny];
                            if (reg >= 0) adjacentRegions.Add(reg);
                        }
                    }
                if (adjacentRegions.Count == 1)
                {
                    int reg = adjacentRegions.First();
                    regionMap[bp.X, bp.Y] = reg;
                    tempRegions[reg].Add(bp);
                }
            }

            // Keeps the line pixels whose four neighbours, as labelled after the first pass, show
            // two or more different regions.
            List<System.Drawing.Point> strictBorder = borderPixels.Where(bp =>
            {
                HashSet<int> adjRegs = new HashSet<int>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if ((dx != 0 && dy != 0) || (dx == 0 && dy == 0)) continue;
                        int nx = bp.X + dx, ny = bp.Y + dy;
                        if (nx >= 0 && nx < mapWidth && ny >= 0 && ny < mapHeight && regionMap[nx, ny] >= 0)
                            adjRegs.Add(regionMap[nx, ny]);
                    }
                return adjRegs.Count >= 2;
            }).ToList();

            // 按相邻集合分组
            var borderGroups = strictBorder.GroupBy(bp =>
            {
                HashSet<int> adjRegs = new HashSet<int>();
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if ((dx != 0 && dy != 0) || (dx == 0 && dy == 0)) continue;
                        int nx = bp.X + dx, ny = bp.Y + dy;
                        if (nx >= 0 && nx < mapWidth && ny >= 0 && ny < mapHeight && regionMap[nx, ny] >= 0)
                            adjRegs.Add(regionMap[nx, ny]);
                    }
                return string.Join(",", adjRegs.OrderBy(a => a)); // 使用逗号分隔区域编号
            });

            foreach (var group in borderGroups)
            {
                string key = group.Key; // 如 "2,5"
                var regs = key.Split(',').Select(int.Parse).ToList();
                if (regs.Count < 2) continue; // 理论上不可能
                
                int idx = 0;
                foreach (var point in group)
                {
                    System.Drawing.Point bp = point;
                    // Points are dealt out in turn: for key "2,5" the first pixel goes to 2, the
                    // second to 5, the third to 2, and so on, which splits the line about evenly
                    // in scan order.
                    int targetRegion = regs[idx % regs.Count];
                    regionMap[bp.X, bp.Y] = targetRegion;
                    tempRegions[targetRegion].Add(bp);
                    idx++;
                }
            }
            // Regions were appended in id order, so each index of regionPixels equals its region
            // id.
            regionPixels = tempRegions.ToArray();
            regionCount = tempRegions.Count;
        }

        private void GenerateDefaultMap()
		{
			// 宽2699像素，高2250像素
			int w = 2699, h = 2250;
			// Pixel format without alpha; each pixel is set explicitly below.
			Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			Random rand = new Random();

			// 1. 生成随机布尔噪声点
			// 随机选择 50% 或 29% 的概率
			double fillProb = rand.Next(2) == 0 ? 0.50 : 0.29;
			bool[,] island = new bool[w, h];
			for (int x = 0; x < w; x++)
				for (int y = 0; y < h; y++)
					island[x, y] = rand.NextDouble() < fillProb;

			// 2. 平滑多次，让噪声块变得更圆润，不再是棋盘形状
			int smoothPasses = 10;
			// Each pass examines a 7x7 window minus the centre, which is 48 neighbours inside the
			// map; ten passes over 6,072,750 pixels are about 2.9 billion checks, so generation
			// takes noticeable time.
			for (int pass = 0; pass < smoothPasses; pass++)
			{
				bool[,] newIsland = new bool[w, h];
				for (int x = 0; x < w; x++)
				{
					for (int y = 0; y < h; y++)
					{
						int landNeighbors = 0, totalNeighbors = 0;
						for (int dx = -3; dx <= 3; dx++)
						{
							for (int dy = -3; dy <= 3; dy++)
							{
								if (dx == 0 && dy == 0) continue;
								int nx = x + dx, ny = y + dy;
								if (nx >= 0 && nx < w && ny >= 0 && ny < h)
								{
									if (island[nx, ny]) landNeighbors++;
									totalNeighbors++;
								}
							}
						}
						// 邻域中陆地过半则为陆地
						newIsland[x, y] = landNeighbors > totalNeighbors / 2;
					}
				}
				// Results go to a separate array, so each pass reads only the values of the
				// previous pass.
				island = newIsland;
			}

			// 3. 绘制草地色和海洋色
			Color landCol = Color.Green;
			Color seaCol = Color.FromArgb(5, 65, 180);
			for (int x = 0; x < w; x++)
				for (int y = 0; y < h; y++)
					bmp.SetPixel(x, y, island[x, y] ? landCol : seaCol);

			originalMap = bmp;
			mapPictureBox.Image = bmp;
			// The map is written to disk so the next start can load it, unless a map.png that
			// could not be loaded is there: that file is kept. The constructor arms the watcher
			// only after this, so the write does not reload the image.
			if (!File.Exists("map.png")) bmp.Save("map.png", ImageFormat.Png);
			// The generated map has no dark lines, so it runs in drag mode with a single land
			// region.
			hasClosedBoundaries = false;
			AnalyzeMapForDrawing(bmp);
		}

		/// <summary>
		/// 更新国家列表框
		/// </summary>
		private void UpdateNationList()
		{
			// The list is rebuilt in initNations order; each line shows territory pixel count,
			// whether a player holds the nation (PlayerId not null), and the copper, aluminium and
			// silver amounts for state coin and civil holdings.
			lbNations.Items.Clear();
			foreach (var nation in initNations)
			{
				lbNations.Items.Add($"{nation.Name} 领土:{nation.Territory.Count} " +
									$"{(nation.PlayerId == null ? "空闲" : "已占")} " +
									$"国家币:铜{nation.State.CoinCopperAmount}铝{nation.State.CoinAluminumAmount}银{nation.State.CoinSilverAmount} " +
									$"民间:铜{nation.State.CivilCopper}铝{nation.State.CivilAluminum}银{nation.State.CivilSilver}");
			}
		}

        // 单击分配区域（支持海洋过滤等）
        private void MapPictureBox_MouseClick(object sender, MouseEventArgs e)
        {
            // 只有编辑模式下才允许分配领地
            if (!chkEditMode.Checked) return;    // 关键：隐藏模式下点击无反应
            // Clicks only assign land on maps with boundaries; on other maps territory is drawn by
            // dragging.
            if (hasClosedBoundaries)
            {
                if (currentInitNation == null)
                {
                    MessageBox.Show("请先新建或选择一个国家");
                    return;
                }

                Point clicked = TranslateMouseToImage(e.Location);
                if (clicked.X < 0 || clicked.Y < 0 || clicked.X >= mapWidth || clicked.Y >= mapHeight)
                    return;

                int regionId = regionMap[clicked.X, clicked.Y];
                // -1 is ocean; -2 is a line pixel that touched no region during analysis.
                if (regionId < 0)
                {
                    if (regionId == -1)
                        MessageBox.Show("点击了海洋，不能分配");
                    else
                        MessageBox.Show("该区域尚未正确识别");
                    return;
                }
                // 从所有国家中移除重叠
                foreach (var point in regionPixels[regionId])
                {
                    foreach (var nation in initNations)
                    {
                        if (nation != currentInitNation && nation.Territory.Contains(point))
                        {
                            nation.Territory.Remove(point);
                        }
                    }
                    if (!currentInitNation.Territory.Contains(point))
                        currentInitNation.Territory.Add(point);
                }
                // Repaints before the list refresh; the list reads the new territory counts.
                UpdateMapDisplay();
                UpdateNationList();
            }
            else
            {
                // 拖动模式下，点击单击不处理（按着拖动）
                MessageBox.Show("请按住鼠标左键拖动圈地");
            }
        }

        // 按住拖动
        private void MapPictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (!chkEditMode.Checked) return;   // 关键：隐藏模式下不初始化拖动
            if (hasClosedBoundaries) return;   // 有边界地图不响应拖动
            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = true;
                currentDrawPoints.Clear();
                // A press outside the image adds no point, so the path starts at the first
                // in-image move.
                Point p = TranslateMouseToImage(e.Location);
                if (p.X >= 0 && p.Y >= 0 && p.X < mapWidth && p.Y < mapHeight)
                {
                    currentDrawPoints.Add(p);
                }
            }
        }

        private void MapPictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!chkEditMode.Checked) return;    // 关键：隐藏模式禁止拖动绘制
            if (hasClosedBoundaries) return;
            if (isMouseDown)
            {
                Point p = TranslateMouseToImage(e.Location);
                if (p.X >= 0 && p.Y >= 0 && p.X < mapWidth && p.Y < mapHeight)
                {
                    // Repeated positions are dropped; fast movement leaves gaps between points,
                    // and the fill treats each gap as a straight edge.
                    if (currentDrawPoints.Count == 0 || currentDrawPoints.Last() != p)
                        currentDrawPoints.Add(p);
                    DrawCurrentPath();
                }
            }
        }

        private void MapPictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (!chkEditMode.Checked) return;    // 关键
            if (hasClosedBoundaries) return;
            if (e.Button == MouseButtons.Left)
            {
                // The drag state ends here, even for paths that are later discarded.
                isMouseDown = false;
                // With fewer than 3 points there is no area, so only the clean-up below runs.
                if (currentDrawPoints.Count >= 3) // 至少3个点才能围出区域
                {
                // 闭合多边形：将最后一个点连上第一个点
                var polygon = new List<System.Drawing.Point>(currentDrawPoints);
                // 生成起点到终点的Bresenham线段，并去掉首尾重复点
                var closingPath = BresenhamLine(currentDrawPoints.First(), currentDrawPoints.Last());
                // 去掉线段两端与已绘制点重合的点（避免重复）
                if (closingPath.Count > 0 && closingPath[0] == currentDrawPoints.First())
                    closingPath.RemoveAt(0);
                // Example: first (10,10) and last (13,10) give (10,10),(11,10),(12,10),(13,10),
                // trimmed to (11,10),(12,10).
                if (closingPath.Count > 0 && closingPath.Last() == currentDrawPoints.Last())
                    closingPath.RemoveAt(closingPath.Count - 1);
                polygon.AddRange(closingPath);

                // 确定作用哪个国家
                if (currentInitNation == null)
                {
                    MessageBox.Show("请先选择一个国家");
                    return;
                }
				// 计算多边形内所有非海洋像素
				HashSet<System.Drawing.Point> innerPixels = GetPixelsInsidePolygon(polygon);
				foreach (var pt in innerPixels)
				{
					// Negative labels cover ocean and unassigned line pixels, and none of them are
					// handed out.
					if (regionMap[pt.X, pt.Y] < 0) continue; // 海洋
					// 从其他国家移除
					foreach (var nation in initNations)
					{
						if (nation != currentInitNation && nation.Territory.Contains(pt))
							nation.Territory.Remove(pt);
					}
					if (!currentInitNation.Territory.Contains(pt))
						currentInitNation.Territory.Add(pt);
				}
				UpdateMapDisplay();
				UpdateNationList();
                }
				// Runs for accepted and too-short paths alike, so the next drag starts empty.
				currentDrawPoints.Clear();
				// 清除绘制覆盖层
				if (drawOverlay != null)
				{
					// Disposing the overlay and invalidating the box removes the drawn trail from
					// the screen.
					drawOverlay.Dispose();
					drawOverlay = null;
				}
				mapPictureBox.Invalidate(); // 去除绘制的路径线
			}
		}

        /// <summary>
        /// Integer Bresenham line: the doubled error term decides whether x, y or both advance, and
        /// both endpoints are included. Example (0,0) to (3,1): dx=3, dy=1, err=2, giving
        /// (0,0),(1,0),(2,1),(3,1).
        /// </summary>
        private List<System.Drawing.Point> BresenhamLine(System.Drawing.Point p1, System.Drawing.Point p2)
        {
            List<System.Drawing.Point> pts = new List<System.Drawing.Point>();
            int x1 = p1.X, y1 = p1.Y, x2 = p2.X, y2 = p2.Y;
            int dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1, sy = y1 < y2 ? 1 : -1;
            int err = dx - dy;
            while (true)
            {
                pts.Add(new System.Drawing.Point(x1, y1));
                if (x1 == x2 && y1 == y2) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; x1 += sx; }
                if (e2 < dx) { err += dx; y1 += sy; }
            }
            return pts;
        }

        /// <summary>
        /// Scanline fill with even-odd pairing over the polygon's bounding rows. Only in-image
        /// pixels with a region label of 0 or more are kept, so ocean never enters the result.
        /// </summary>
        private HashSet<System.Drawing.Point> GetPixelsInsidePolygon(List<System.Drawing.Point> polygon)
        {
            HashSet<System.Drawing.Point> result = new HashSet<System.Drawing.Point>();
            int minX = polygon.Min(p => p.X), maxX = polygon.Max(p => p.X);
            int minY = polygon.Min(p => p.Y), maxY = polygon.Max(p => p.Y);
            for (int y = minY; y <= maxY; y++)
            {
                List<int> intersections = new List<int>();
                for (int i = 0; i < polygon.Count; i++)
                {
                    System.Drawing.Point p1 = polygon[i];
                    System.Drawing.Point p2 = polygon[(i + 1) % polygon.Count];
                    if (p1.Y == p2.Y) continue;
                    // The half-open test counts a vertex shared by two edges only once. For the
                    // square (0,0),(4,0),(4,4),(0,4), row 0 gets crossings 0 and 4, while row 4
                    // gets none, so the bottom row is left out.
                    if ((p1.Y > y) != (p2.Y > y))
                    {
                        // The crossing x is interpolated along the edge and rounded to the nearest
                        // pixel.
                        double xInt = p1.X + (double)(y - p1.Y) * (p2.X - p1.X) / (p2.Y - p1.Y);
                        intersections.Add((int)Math.Round(xInt));
                    }
                }
                intersections.Sort();
                // Sorted crossings are filled in pairs, first to second and third to fourth; an
                // odd final crossing has no partner and is skipped.
                for (int i = 0; i + 1 < intersections.Count; i += 2)
                {
                    int xStart = intersections[i], xEnd = intersections[i + 1];
                    for (int x = xStart; x <= xEnd; x++)
                    {
                        if (x >= 0 && x < mapWidth && y >= 0 && y < mapHeight && regionMap[x, y] >= 0)
                            result.Add(new Point(x, y));
                    }
                }
            }
            return result;
        }
    }
}
