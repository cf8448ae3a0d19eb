/*
 * Runs a small HTTP server on the loopback address inside the game mod and turns each request into
 * a game action or a JSON status reply. InitMod starts the listener and a background accept
 * thread. ListenLoop hands every accepted context to the thread pool, where HandleRequest picks a
 * branch by URL path or by the cmd value: diagnostics, creative build, gore, mission, skills, full
 * heal, trainer, players, buffs or game state. Any other command is queued to the Unity main
 * thread through ThreadManager for ChatCommandHandler.Execute. Shared static state is the
 * pending-timer list (locked on itself), two request counters (changed with Interlocked) and the
 * mission zombie array (replaced whole). A separate worker thread and two game events keep
 * re-applying the no-drop-on-death setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using HarmonyLib;
using UnityEngine;

public partial class TikTokStreamerBridge : IModApi
{
    /// <summary>
    /// Created in InitMod and read by ListenLoop on the accept thread; the loop ends once it stops
    /// listening.
    /// </summary>
    private HttpListener listener;
    private Thread listenerThread;
    /// <summary>
    /// Set to true only after listener.Start succeeds; ListenLoop checks it before each accept and
    /// after a failed accept to decide whether to leave the loop.
    /// </summary>
    private bool isRunning = false;
    // Timer คืนค่าบัฟที่ยังรอ fire อยู่ — dispose ทิ้งหลัง fire
    // Diagnostics — ดูว่า handler ค้างไหม หรือ connection ตาย. เปิดด้วย GET /diag (ไม่กระทบ command)
    private static readonly List<System.Threading.Timer> pendingBuffTimers = new List<System.Threading.Timer>();
    /// <summary>
    /// Incremented once at the start of each HandleRequest; compared with reqFinished to report
    /// requests still in flight.
    /// </summary>
    private static int reqStarted = 0;
    /// <summary>
    /// Incremented in the finally block of HandleRequest, so early returns and failures are counted
    /// too.
    /// </summary>
    private static int reqFinished = 0;

    /// <summary>
    /// Entry point called by the mod loader. CreativeBuildMode.Install runs before the try, so it
    /// happens even when the port cannot be bound. The no-drop hooks sit inside the outer try after
    /// listener.Start, so if binding throws they are never installed and only the error is logged.
    /// </summary>
    public void InitMod(Mod _modInstance)
    {
        Debug.Log("[TikTokStreamerBridge] Initializing Native HTTP Bridge for TikTok Live Game Interaction...");
        CreativeBuildMode.Install();

        try
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8081/");
            listener.Start();
            isRunning = true;

            // A dedicated thread is used because GetContext blocks until a request arrives.
            listenerThread = new Thread(ListenLoop);
            // Background threads do not keep the process alive when the game exits.
            listenerThread.IsBackground = true;
            listenerThread.Priority = System.Threading.ThreadPriority.BelowNormal; // ไม่แย่ง CPU เกม
            listenerThread.Start();

            Debug.Log("[TikTokStreamerBridge] HTTP Bridge successfully listening on http://127.0.0.1:8081/ (Ultra Lightweight Mode)");

            // Enforce "Keep Items on Death" setting on mod initialization and player spawn events
            try
            {
                // Applies the setting at once, then starts the 6-second repeat, then re-applies it
                // on game start and on player spawn. A failure here is only a warning, and the
                // listener that already started keeps running.
                EnforceNoDrop();
                StartNoDropEnforcer();
                ModEvents.GameStartDone.RegisterHandler(OnGameStartDone);
                ModEvents.PlayerSpawnedInWorld.RegisterHandler(OnPlayerSpawned);
            }
            catch (Exception mx)
            {
                Debug.LogWarning("[TikTokStreamerBridge] ModEvents hook: " + mx.Message);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[TikTokStreamerBridge] Failed to start HTTP Bridge: " + ex.Message);
        }
    }

    // Timer กลาง: สร้าง Timer ก่อนแล้วค่อย assign+Change — กันเกม fire ก่อน variable พร้อม
    // แล้วอ่าน "ค่าเดิม - 0" คืน = buffประหลาด. และ dispose ทันทีหลัง fire (กันรั่วทีละร้อยตัว)
    private static void ScheduleBuffExpire(int delayMs, Action work)
    {
        try
        {
            if (delayMs < 0) delayMs = 0;
            System.Threading.Timer[] holder = new System.Threading.Timer[1];
            holder[0] = new System.Threading.Timer(delegate (object ignored)
            {
                // A throwing work delegate is logged as a warning instead of escaping on the timer
                // thread.
                try { work(); }
                catch (Exception ex) { Debug.LogWarning("[TikTokStreamerBridge] คืนค่าบัฟไม่สำเร็จ: " + ex.Message); }
                finally
                {
                    // ปล่อยทรัพยากร timer เสมอ หลัง fire ครั้งเดียว
                    lock (pendingBuffTimers) { pendingBuffTimers.Remove(holder[0]); }
                    // Disposing inside its own callback is allowed; any failure here is ignored
                    // because the timer has already fired once.
                    try { holder[0].Dispose(); } catch (Exception) { }
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
            // Monitor.Enter with a ref flag guarantees Exit runs only if the lock was actually
            // taken.
            bool tLocked = false;
            try
            {
                Monitor.Enter(pendingBuffTimers, ref tLocked);
                pendingBuffTimers.Add(holder[0]);
            }
            finally { if (tLocked) Monitor.Exit(pendingBuffTimers); }
            // Arming happens last; the period is Infinite, so the timer fires exactly once.
            holder[0].Change(delayMs, Timeout.Infinite);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TikTokStreamerBridge] ตั้งเวลาคืนค่าบัฟไม่สำเร็จ: " + ex.Message);
        }
    }

    // ถอดบัฟ + ปิด GodMode ของผู้เล่นเป้าหมายบน main thread แล้วปิด screen effect ที่ตรงกับชื่อบัฟ (เฉพาะผู้เล่นในเครื่อง)
    private static void QueueAutoRemoveBuffs(int targetEntityId, string[] targetBuffs, bool isLocal, string buffName)
    {
        // ชื่องานไม่ซ้ำกัน: บัฟหลายตัวที่หมดเวลาในเฟรมเดียวกันต้องถูกถอดครบทุกตัว
        ThreadManager.AddSingleTaskMainThread("TikTokDebuff" + Guid.NewGuid().ToString("N"), new ThreadManager.MainThreadTaskFunctionDelegate(delegate (object pTask)
        {
            try
            {
                if (GameManager.Instance != null && GameManager.Instance.World != null)
                {
                    EntityPlayer p = GameManager.Instance.World.GetEntity(targetEntityId) as EntityPlayer;
                    // The fallback means a missing or non-player id still affects the local
                    // primary player.
                    if (p == null) p = GameManager.Instance.World.GetPrimaryPlayer();
                    if (p != null)
                    {
                        if (p.IsGodMode != null)
                        {
                            p.IsGodMode.Value = false;
                        }
                        if (p.Buffs != null)
                        {
                            foreach (string tb in targetBuffs)
                            {
                                p.Buffs.RemoveBuff(tb, -1, true);
                            }
                            // Both god buff names are removed after the requested buffs, whatever
                            // targetBuffs contained.
                            p.Buffs.RemoveBuff("god", -1, true);
                            p.Buffs.RemoveBuff("buffGod", -1, true);
                        }
                    }
                }
                if (isLocal && ScreenEffects.Instance != null)
                {
                    // ToLower makes the match case-insensitive, so "MonoVision" and "monovision"
                    // both reach Greyscale.
                    string lower = buffName.ToLower();
                    if (lower.Contains("distort") || lower.Contains("drunk"))
                    {
                        ScreenEffects.Instance.DisableScreenEffect("Distortion");
                    }
                    else if (lower.Contains("paint"))
                    {
                        ScreenEffects.Instance.DisableScreenEffect("Trippy");
                    }
                    else if (lower.Contains("mono") || lower.Contains("grey"))
                    {
                        ScreenEffects.Instance.DisableScreenEffect("Greyscale");
                    }
                    else if (lower.Contains("blind"))
                    {
                        ScreenEffects.Instance.DisableScreenEffect("FadeToBlack");
                    }
                }
                Debug.Log("[TikTokStreamerBridge] Auto removed buff(s) and GodMode for player ID " + targetEntityId + "!");
            }
            catch (Exception) { }
        }), null);
    }

    // แสดงข้อความบอสตรีมเมอร์ในเกม (ดาวน์โหลดได้ / ใกล้จบโหมด / incoming wave / เงื่อนไขครบ)
    public static void NotifyStreamer(string message)
    {
        try
        {
            if (GameManager.Instance == null || GameManager.Instance.World == null) return;
            EntityPlayerLocal p = GameManager.Instance.World.GetPrimaryPlayer();
            if (p == null) return;
            GameManager.ShowTooltip(p, message, false, false, 4f);
        }
        catch (Exception) { }
    }

    // ---- ภารกิจ: ชุดซอมบี้ + เสกตัว (ทำเป็น helper กลาง ใช้ทั้ง /mission และคำสั่ง TikTok) ----
    // ชื่อดิบตรง EntityClasses.xml (ชื่อ "ซอมบี้ 27 ประเภท" ในคำสั่ง spawn ไม่ตรงชื่อนี้ — ใช้ชื่อนี้แหละ)
    private static string[] missionZombies = new string[] {
        "zombieArleneFeral","zombieJoeFeral","zombieMarleneFeral","zombieNurseFeral","zombiePartyGirlFeral",
        "zombieSteveFeral","zombieTomClarkFeral","zombieSkateboarderFeral","zombieBusinessManFeral",
        "zombieRancherFeral","zombieBurntFeral","zombieSpiderFeral"
    };

    // ตั้งชุดซอมบี้ภารกิจ — ตัดชื่อที่เกมไม่รู้จักออก (กัน spawn พัง); ไม่ส่ง/เหลือ 0 ชื่อ → คงของเดิม
    public static string SetMissionZombies(string csv)
    {
        try
        {
            if (csv == null) csv = "";
            string[] raw = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> ok = new List<string>();
            List<string> badNames = new List<string>();
            foreach (string nm in raw)
            {
                string n = nm.Trim();
                if (n.Length == 0) { continue; }
                if (EntityClass.FromString(n) == 0) { badNames.Add(n); continue; } // 0 = ไม่รู้จัก
                if (!ok.Contains(n)) { ok.Add(n); }
            }
            // If nothing valid remains, the existing list is kept, so an all-bad request cannot
            // empty it.
            if (ok.Count == 0)
            {
                Debug.LogWarning("[ภารกิจ] ไม่มีชื่อซอมบี้ที่ใช้ได้เลย คงรายการเดิมไว้");
                return "ไม่มีชื่อที่เกมรู้จัก คงรายการเดิม";
            }
            missionZombies = ok.ToArray();
            string msg = "ตั้งรายชื่อซอมบี้ภารกิจเป็น " + ok.Count + " ชนิด";
            if (badNames.Count > 0) { msg += " (เกมไม่รู้จัก " + badNames.Count + " ชื่อ ตัดทิ้ง)"; }
            Debug.Log("[ภารกิจ] " + msg);
            return msg;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ภารกิจ] ตั้งรายชื่อซอมบี้ไม่สำเร็จ: " + ex.Message);
            return "ตั้งรายชื่อไม่สำเร็จ";
        }
    }

    // รายชื่อปัจจุบัน คั่น , (ใช้ fallback spawn ของ ZombieMission + อ่าน /mission?action=status)
    public static string MissionZombiesCsv()
    {
        string s = "";
        foreach (string nm in missionZombies) { if (s.Length > 0) { s += ","; } s += nm; }
        return s;
    }

    // เสกซอมบี้ภารกิจออกรอบตัวผู้เล่น — ต้องเรียกจาก Unity main thread
    public static void SpawnZombiesForMission(int count)
    {
        try
        {
            if (GameManager.Instance == null || GameManager.Instance.World == null) { return; }
            EntityPlayer player = GameManager.Instance.World.GetPrimaryPlayer();
            if (player == null) { return; }
            for (int i = 0; i < count; i++)
            {
                string name = missionZombies[UnityEngine.Random.Range(0, missionZombies.Length)];
                int id = EntityClass.FromString(name);
                if (id != 0) { SpawnAroundPlayer(player, id, 1, 14f); }
            }
            Debug.Log("[ภารกิจ] เสกซอมบี้ " + count + " ตัวรอบตัวผู้เล่น");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ภารกิจ] เสกซอมบี้ไม่สำเร็จ: " + ex.Message);
        }
    }

    // ตัวคอยบังคับไม่ดรอปของตอนตาย (worker thread แยก เช็กทุก 6 วินาที)
    private static void StartNoDropEnforcer()
    {
        Thread worker = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    System.Threading.Thread.Sleep(6000);
                    if (GameManager.Instance != null && GameManager.Instance.World != null)
                    {
                        EnforceNoDrop();
                    }
                }
                catch (Exception) { }
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// The event data is unused; the handler only re-applies the no-drop setting when a game
    /// finishes starting.
    /// </summary>
    private static void OnGameStartDone(ref ModEvents.SGameStartDoneData _data)
    {
        EnforceNoDrop();
        Debug.Log("[TikTokStreamerBridge] Enforced DropOnDeath = 0 (Keep Items on Death) on GameStartDone!");
    }

    /// <summary>
    /// Runs on every player spawn, including respawns after death, so the setting is re-applied
    /// each time.
    /// </summary>
    private static void OnPlayerSpawned(ref ModEvents.SPlayerSpawnedInWorldData _data)
    {
        EnforceNoDrop();
        Debug.Log("[TikTokStreamerBridge] Enforced DropOnDeath = 0 on PlayerSpawned!");
    }

    /// <summary>
    /// Accepts requests one at a time. Each accepted context goes straight to the thread pool, so a
    /// slow handler does not delay the next accept. After a failed accept the loop continues while
    /// isRunning is true; the while condition then ends it once the listener is no longer
    /// listening.
    /// </summary>
    private void ListenLoop()
    {
        // รับ request ทีละตัว แล้วส่งไปทำใน ThreadPool (loop รับไม่ต้องรอ handler)
        while (isRunning && listener != null && listener.IsListening)
        {
            try
            {
                var context = listener.GetContext();
                // context is declared inside the loop body, so each queued closure captures its
                // own request.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    HandleRequest(context);
                });
            }
            catch (Exception) { if (!isRunning) break; }
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first match writes its reply and returns: Origin check,
    /// CORS headers, OPTIONS, /diag, reading the body, then the named endpoints. Anything left is
    /// dispatched as a game command. Endpoints match either the path or the cmd value. So a POST
    /// body of "mission" reaches the mission branch, but its parameters are still read only from
    /// the query string.
    /// </summary>
    private void HandleRequest(HttpListenerContext context)
    {
        System.Threading.Interlocked.Increment(ref reqStarted);
        try
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;

            // คำขอจากหน้าเว็บที่ไม่ใช่เครื่องนี้ (Origin ไม่ใช่ localhost) ปฏิเสธ — กันเว็บที่สตรีมเมอร์เปิดอยู่ยิงคำสั่ง/อ่านสถานะเกม
            string origin = request.Headers["Origin"];
            Uri originUri;
            if (!string.IsNullOrEmpty(origin) && !(Uri.TryCreate(origin, UriKind.Absolute, out originUri) && originUri.IsLoopback))
            {
                response.StatusCode = 403;
                response.Close();
                return;
            }

            // ตั้ง CORS header อย่างเดียว (สำหรับทดสอบจาก browser บนเครื่องนี้) — เว็บอื่นถูกปฏิเสธด้านบนแล้ว
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "*");

            // Preflight requests get 200 with the CORS headers and nothing else runs.
            if (request.HttpMethod == "OPTIONS")
            {
                response.StatusCode = 200;
                response.Close();
                return;
            }

            // ---- Diagnostics: /diag แสดงจำนวน request ค้าง + ThreadPool + pending timers (ไม่กระทบ command) ----
            if (request.Url.AbsolutePath.ToLower() == "/diag" || request.QueryString["cmd"] == "diag")
            {
                // Each value stays 0 if the thread-pool or lock calls throw, so the reply is still
                // sent.
                int availWorker = 0, availIO = 0, maxWorker = 0, maxIO = 0, pendingCount = 0;
                try
                {
                    System.Threading.ThreadPool.GetAvailableThreads(out availWorker, out availIO);
                    System.Threading.ThreadPool.GetMaxThreads(out maxWorker, out maxIO);
                    bool locked = false;
                    try { Monitor.Enter(pendingBuffTimers, ref locked); pendingCount = pendingBuffTimers.Count; }
                    finally { if (locked) Monitor.Exit(pendingBuffTimers); }
                }
                catch (Exception) { }
                // In-flight includes this request itself, because reqStarted was already
                // incremented and reqFinished not yet, so an idle bridge reports 1. The counters
                // are read without a lock, so the figures form a snapshot.
                string body = "{\"status\":\"ok\",\"req_started\":" + reqStarted + ",\"req_finished\":" + reqFinished
                            + ",\"req_in_flight\":" + (reqStarted - reqFinished)
                            + ",\"available_worker_threads\":" + availWorker + ",\"max_worker_threads\":" + maxWorker
                            + ",\"pending_buff_timers\":" + pendingCount + "}";
                byte[] d = Encoding.UTF8.GetBytes(body);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = d.Length;
                response.OutputStream.Write(d, 0, d.Length);
                response.Close();
                return;
            }

            // รับคำสั่งจาก Query String (?cmd=...) หรือจาก Body POST (cmd=...)
            string cmd = request.QueryString["cmd"];
            if (string.IsNullOrEmpty(cmd) && request.HasEntityBody)
            {
                using (StreamReader sr = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    // The whole body becomes cmd as raw text in the request's declared encoding,
                    // with no form decoding. A body of "cmd=x" therefore yields the string
                    // "cmd=x".
                    cmd = sr.ReadToEnd();
                }
            }

            // ---- Endpoint เฉพาะทาง: สถานะ CreativeBuild (สล็อตจำลอง + บล็อก 999) ปรับด้วย state=on/off ----
            if (request.Url.AbsolutePath.ToLower() == "/creativebuild" || cmd == "creativebuild")
            {
                // state is case-insensitive; on/1/true enables and off/0/false disables. A missing
                // or other value changes nothing, and only the current status is returned.
                string st = request.QueryString["state"];
                if (st != null) st = st.ToLower();
                if (st == "on" || st == "1" || st == "true") { CreativeBuildMode.SetEnabled(true); }
                else if (st == "off" || st == "0" || st == "false") { CreativeBuildMode.SetEnabled(false); }
                byte[] cd = Encoding.UTF8.GetBytes(CreativeBuildMode.StatusJson());
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = cd.Length;
                response.OutputStream.Write(cd, 0, cd.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: เกมเลือด (สีเลือด/เซ็นเซอร์) ปรับด้วย color= pink= screen= screen_names= blood_ids= ----
            if (request.Url.AbsolutePath.ToLower() == "/gore" || cmd == "gore")
            {
                // Each gore parameter is applied on its own, in this order: color, pink,
                // screen_names, blood_ids, screen, censor. color and blood_ids must be non-empty.
                // screen_names only has to be present, so "?screen_names=" passes an empty string.
                string color = request.QueryString["color"];
                if (color != null && color.Length > 0) { GoreControl.SetColor(color); }
                string pink = request.QueryString["pink"];
                if (pink != null) { pink = pink.ToLower(); if (pink == "on" || pink == "1" || pink == "true") { GoreControl.SetPink(true); } else if (pink == "off" || pink == "0" || pink == "false") { GoreControl.SetPink(false); } }
                string screenNames = request.QueryString["screen_names"];
                if (screenNames != null) { GoreControl.SetBloodScreenNames(screenNames); }
                string bloodIds = request.QueryString["blood_ids"];
                if (bloodIds != null && bloodIds.Length > 0) { GoreControl.AddBloodIds(bloodIds); }
                string screen = request.QueryString["screen"];
                if (screen != null) { screen = screen.ToLower(); if (screen == "on" || screen == "1" || screen == "true") { GoreControl.SetBloodScreen(true); } else if (screen == "off" || screen == "0" || screen == "false") { GoreControl.SetBloodScreen(false); } }
                string censor = request.QueryString["censor"];
                if (censor != null) { censor = censor.ToLower(); if (censor == "on" || censor == "1" || censor == "true") { GoreControl.SetCensor(true); } else if (censor == "off" || censor == "0" || censor == "false") { GoreControl.SetCensor(false); } }
                byte[] gd = Encoding.UTF8.GetBytes(GoreControl.StatusJson());
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = gd.Length;
                response.OutputStream.Write(gd, 0, gd.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: ภารกิจสู้ซอมบี้จำลอง (ตัวจับเวลา) — action=start|stop|progress|win|goal|randomgun|wintarget|zombies|loadout|loadoutstatus|config|status ----
            if (request.Url.AbsolutePath.ToLower() == "/mission" || cmd == "mission")
            {
                // action is trimmed and lowercased. A missing, empty or unknown action returns the
                // status JSON.
                string act = request.QueryString["action"];
                if (act != null) { act = act.ToLower().Trim(); }
                if (act == null || act.Length == 0) { act = "status"; }
                string jsonM;
                try
                {
                    if (act == "start")
                    {
                        int goal = 1000; int.TryParse(request.QueryString["goal"], out goal);
                        jsonM = ZombieMission.Start(goal);
                    }
                    else if (act == "stop") { jsonM = ZombieMission.Stop(); }
                    else if (act == "progress") { int d = 0; int.TryParse(request.QueryString["delta"], out d); jsonM = ZombieMission.AddProgress(d); }
                    else if (act == "win") { int d = 0; int.TryParse(request.QueryString["delta"], out d); jsonM = ZombieMission.AddWin(d); }
                    else if (act == "goal") { int d = 0; int.TryParse(request.QueryString["delta"], out d); jsonM = ZombieMission.AddGoal(d); }
                    else if (act == "randomgun") { MissionLoadout.RandomGun(); jsonM = ZombieMission.StatusJson(); }
                    else if (act == "wintarget")
                    {
                        // set takes precedence over delta. With "?action=wintarget&set=5&delta=2",
                        // SetWinTarget(5) runs and delta is ignored.
                        string setS = request.QueryString["set"];
                        if (setS != null) { int sw = 0; int.TryParse(setS, out sw); jsonM = ZombieMission.SetWinTarget(sw); }
                        else { int dw = 0; int.TryParse(request.QueryString["delta"], out dw); jsonM = ZombieMission.AddWinTarget(dw); }
                    }
                    else if (act == "zombies")
                    {
                        // ตั้งชุดซอมบี้ภารกิจ — names=ชื่อดิบอังกฤษ คั่น , (ตัดชื่อที่เกมไม่รู้จักออก). ไม่ส่ง names → แค่ดูรายการ
                        string names = request.QueryString["names"];
                        // The message from SetMissionZombies is discarded; the reply shows the
                        // resulting list, so rejected names can be seen by comparing it with what
                        // was sent.
                        if (names != null && names.Length > 0) { SetMissionZombies(names); }
                        jsonM = "{\"status\":\"ok\",\"mission_zombies\":\"" + MissionZombiesCsv() + "\"}";
                    }
                    else if (act == "loadoutstatus") { jsonM = MissionLoadout.StatusJson(); }
                    else if (act == "loadout") { MissionLoadout.Begin(); jsonM = MissionLoadout.StatusJson(); }
                    else if (act == "config")
                    {
                        // -1 marks a key that was not sent; those stay -1 when passed to
                        // Configure.
                        int gc = -1, zc = -1, sc = -1, iv = -1, cdn = -1, sp = -1, rc = -1, gm = -1;
                        if (request.QueryString["goal_cap"] != null) int.TryParse(request.QueryString["goal_cap"], out gc);
                        if (request.QueryString["zombie_cap"] != null) int.TryParse(request.QueryString["zombie_cap"], out zc);
                        if (request.QueryString["spawn_count"] != null) int.TryParse(request.QueryString["spawn_count"], out sc);
                        if (request.QueryString["interval"] != null) int.TryParse(request.QueryString["interval"], out iv);
                        if (request.QueryString["countdown"] != null) int.TryParse(request.QueryString["countdown"], out cdn);
                        if (request.QueryString["speed"] != null) int.TryParse(request.QueryString["speed"], out sp);
                        if (request.QueryString["recycle"] != null) int.TryParse(request.QueryString["recycle"], out rc);
                        if (request.QueryString["goal_min"] != null) int.TryParse(request.QueryString["goal_min"], out gm);
                        jsonM = ZombieMission.Configure(gc, zc, sc, iv, cdn, sp, rc, gm);
                    }
                    else { jsonM = ZombieMission.StatusJson(); }
                }
                catch (Exception mex)
                {
                    // Double quotes in the message become apostrophes, so the message does not end
                    // the JSON string early.
                    jsonM = "{\"status\":\"error\",\"message\":\"" + mex.Message.Replace("\"", "'") + "\"}";
                }
                byte[] mb = Encoding.UTF8.GetBytes(jsonM);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = mb.Length;
                response.OutputStream.Write(mb, 0, mb.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: สถานะสวิตช์ ebcUnlockSchematicsForSkills (เทคนิคพรสวรรค์ครบ 100%) ปรับด้วย state=on/off ----
            if (request.Url.AbsolutePath.ToLower() == "/unlockskills" || cmd == "unlockskills")
            {
                // Same state rules as creativebuild: on/1/true or off/0/false, case-insensitive;
                // anything else only reads the status.
                string st = request.QueryString["state"];
                if (st != null) st = st.ToLower();
                if (st == "on" || st == "1" || st == "true") { UnlockAllSkills.SetEnabled(true); }
                else if (st == "off" || st == "0" || st == "false") { UnlockAllSkills.SetEnabled(false); }
                byte[] ud = Encoding.UTF8.GetBytes(UnlockAllSkills.StatusJson());
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = ud.Length;
                response.OutputStream.Write(ud, 0, ud.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: รักษาเต็ม (FullHeal) — ?status → ดูสถานะ, ไม่ส่ง → ขอรักษา ----
            if (request.Url.AbsolutePath.ToLower() == "/fullheal" || cmd == "fullheal")
            {
                string fhJson;
                // A status key with a value only reads the state. Any request without one asks
                // FullHeal for a heal.
                if (request.QueryString["status"] != null) { fhJson = FullHeal.StatusJson(); }
                else { fhJson = FullHeal.Request(); }
                byte[] fb = Encoding.UTF8.GetBytes(fhJson);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = fb.Length;
                response.OutputStream.Write(fb, 0, fb.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: เทรนเนอร์ — ?feature=...&state=on/off&value=1.5&duration=วินาที&cancel=1
            //      state=on + duration>0 → เปิดแบบจับเวลา; ไม่มี duration → ตั้งค่า/สวิตช์ตรง ๆ; cancel → ยกเลิก countdown ของ feature นั้น
            if (request.Url.AbsolutePath.ToLower() == "/trainer" || cmd == "trainer")
            {
                string tFeature = request.QueryString["feature"];
                string tState = request.QueryString["state"];
                string tValue = request.QueryString["value"];
                string tDuration = request.QueryString["duration"];
                string tCancel = request.QueryString["cancel"];

                // cancel takes priority: when feature and cancel are both present, only the
                // countdown is cancelled and no value or state is applied.
                if (tFeature != null && tCancel != null)
                {
                    TrainerTimer.Cancel(tFeature);
                }
                else if (tFeature != null)
                {
                    float numVal = 0f; bool hasVal = false;
                    // Parsed with the invariant culture, so "1.5" means one and a half whatever
                    // the system locale. A value that fails to parse is ignored rather than
                    // treated as 0.
                    if (tValue != null) { if (float.TryParse(tValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numVal)) { hasVal = true; } }

                    bool boolVal = true; bool hasBool = false;
                    if (tState != null) { string s = tState.ToLower(); if (s == "on" || s == "1" || s == "true") { boolVal = true; hasBool = true; } else if (s == "off" || s == "0" || s == "false") { boolVal = false; hasBool = true; } }

                    float timedDuration = 0f;
                    if (tDuration != null) { float d; if (float.TryParse(tDuration, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) { timedDuration = d; } }

                    // A timed run needs a positive duration and an explicit on state.
                    // "feature=f&state=on&value=1.5&duration=30" calls ApplyTimed(f, true, 1.5,
                    // true, 30). With state=off or no state, the duration is ignored.
                    if (timedDuration > 0f && hasBool && boolVal)
                    {
                        TrainerTimer.ApplyTimed(tFeature, true, numVal, hasVal, timedDuration);
                    }
                    else
                    {
                        // The value is set before the switch when both are given, so the feature
                        // already has its number when it is switched.
                        if (hasVal) { Trainer.SetValue(tFeature, numVal); }
                        if (hasBool) { Trainer.SetFeature(tFeature, boolVal); }
                    }
                }

                // รวมสถานะ trainer ทันที + การนับถอยหลังที่รออยู่ (เช่น "เปิด 30วิ แล้วปิด")
                string tJson = Trainer.StatusJson();
                string tPending = TrainerTimer.PendingJson();
                // Merges two JSON objects by cutting the closing brace of the first and the
                // opening brace of the second. {"a":1} and {"b":2} become {"a":1,"b":2}. If either
                // string lacks the expected brace, the trainer status is returned alone.
                if (tJson.EndsWith("}") && tPending.StartsWith("{")) { tJson = tJson.Substring(0, tJson.Length - 1) + "," + tPending.Substring(1); }
                byte[] tb = Encoding.UTF8.GetBytes(tJson);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = tb.Length;
                response.OutputStream.Write(tb, 0, tb.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: รายชื่อผู้เล่นในเกม (id / ชื่อ / ผู้เล่นในเครื่องไหม / เลเวล / HP) ----
            if (request.Url.AbsolutePath.ToLower() == "/players" || cmd == "getplayers" || cmd == "listplayers")
            {
                // If reading fails partway, the entries written so far are kept and the array and
                // object are still closed below, so the reply stays well formed.
                StringBuilder sbPlayers = new StringBuilder();
                sbPlayers.Append("{\"status\":\"ok\",\"players\":[");
                try
                {
                    if (GameManager.Instance != null && GameManager.Instance.World != null && GameManager.Instance.World.Players != null)
                    {
                        List<EntityPlayer> list = GameManager.Instance.World.Players.list;
                        bool first = true;
                        for (int i = 0; i < list.Count; i++)
                        {
                            EntityPlayer p = list[i];
                            if (p == null) continue;
                            // The first flag puts commas only between entries, so skipped null
                            // players leave no empty slots.
                            if (!first) sbPlayers.Append(",");
                            first = false;
                            bool isLocal = p is EntityPlayerLocal;
                            // Players without a name are shown as "Player_" followed by the entity
                            // id. A player without Progression reports level 1.
                            string pName = p.EntityName != null ? p.EntityName : ("Player_" + p.entityId);
                            int level = (p.Progression != null) ? p.Progression.Level : 1;
                            int hp = p.Health;
                            int maxHp = p.GetMaxHealth();
                            sbPlayers.Append("{");
                            sbPlayers.Append("\"id\":" + p.entityId + ",");
                            // Double quotes in the name are escaped with a backslash, so the JSON
                            // string stays closed.
                            sbPlayers.Append("\"name\":\"" + pName.Replace("\"", "\\\"") + "\",");
                            sbPlayers.Append("\"is_local\":" + (isLocal ? "true" : "false") + ",");
                            sbPlayers.Append("\"level\":" + level + ",");
                            sbPlayers.Append("\"health\":" + hp + ",");
                            sbPlayers.Append("\"max_health\":" + maxHp);
                            sbPlayers.Append("}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[TikTokStreamerBridge] Error listing players: " + ex.Message);
                }
                sbPlayers.Append("]}");
                byte[] pb = Encoding.UTF8.GetBytes(sbPlayers.ToString());
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = pb.Length;
                response.OutputStream.Write(pb, 0, pb.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: รายชื่อ debuff/buff ปัจจุบันของผู้เล่นหลัก + สถานะ isGodMode (ไว้ auto-remove debuff) ----
            if (request.Url.AbsolutePath.ToLower() == "/activebuffs" || cmd == "getbuffs" || cmd == "listbuffs")
            {
                // Lists only the primary player's buffs. With no world or player, the reply is an
                // empty list with is_god false.
                StringBuilder sbBuffs = new StringBuilder();
                sbBuffs.Append("{\"status\":\"ok\",\"buffs\":[");
                bool gm = false;
                try
                {
                    if (GameManager.Instance != null && GameManager.Instance.World != null)
                    {
                        EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
                        if (player != null)
                        {
                            if (player.IsGodMode != null) gm = player.IsGodMode.Value;

                            if (player.Buffs != null && player.Buffs.ActiveBuffs != null)
                            {
                                List<BuffValue> bv = player.Buffs.ActiveBuffs;
                                bool first = true;
                                for (int i = 0; i < bv.Count; i++)
                                {
                                    BuffValue b = bv[i];
                                    // Null entries and entries without a name are skipped, and the
                                    // first flag keeps the commas correct.
                                    if (b == null || string.IsNullOrEmpty(b.BuffName)) continue;
                                    if (!first) sbBuffs.Append(",");
                                    first = false;
                                    sbBuffs.Append("\"" + b.BuffName + "\"");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[TikTokStreamerBridge] Error reading buffs: " + ex.Message);
                }
                sbBuffs.Append("],\"is_god\":" + (gm ? "true" : "false") + "}");
                byte[] bvBytes = Encoding.UTF8.GetBytes(sbBuffs.ToString());
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bvBytes.Length;
                response.OutputStream.Write(bvBytes, 0, bvBytes.Length);
                response.Close();
                return;
            }

            // ---- Endpoint เฉพาะทาง: สถานะเกมแบบย่อ (จำนวน entity / ซอมบี้ / ผู้เล่น / heap MB / fps) ส่งเป็น JSON ----
            if (request.Url.AbsolutePath.ToLower() == "/gamestate" || cmd == "gamestate")
            {
                // Each figure stays -1 when it could not be read, so the caller can tell "unknown"
                // from zero.
                int count = -1;
                int zombies = -1;
                int players = -1;
                int heapMb = -1;
                int fps = -1;

                try
                {
                    if (GameManager.Instance != null && GameManager.Instance.World != null && GameManager.Instance.World.Entities != null)
                    {
                        List<Entity> list = GameManager.Instance.World.Entities.list;
                        if (list != null)
                        {
                            count = list.Count;
                            int zc = 0;
                            for (int i = 0; i < list.Count; i++)
                            {
                                // Only EntityEnemy instances are counted as zombies; entities of
                                // other types count only toward the entity total.
                                if (list[i] != null && list[i] is EntityEnemy)
                                {
                                    zc++;
                                }
                            }
                            zombies = zc;
                        }
                    }
                }
                catch (Exception) { }

                try
                {
                    if (GameManager.Instance != null && GameManager.Instance.World != null && GameManager.Instance.World.Players != null)
                    {
                        List<EntityPlayer> plist = GameManager.Instance.World.Players.list;
                        if (plist != null)
                        {
                            players = plist.Count;
                        }
                    }
                }
                catch (Exception) { }

                try
                {
                    // GC.GetTotalMemory(false) reports the managed heap without forcing a
                    // collection. Integer division truncates, so 157,286,400 bytes becomes 150.
                    heapMb = (int)(GC.GetTotalMemory(false) / (1024L * 1024L));
                }
                catch (Exception) { }

                try
                {
                    // Time ของ Unity อ่านได้เฉพาะบน main thread — ให้ main thread อ่านแล้วรอสูงสุด 500 ms
                    float deltaTime = 0f;
                    ManualResetEvent fpsRead = new ManualResetEvent(false);
                    // The task writes the frame delta and then signals the event; the handler
                    // thread blocks on it.
                    ThreadManager.AddSingleTaskMainThread("TikTokFps" + Guid.NewGuid().ToString("N"), delegate (object p) { deltaTime = Time.unscaledDeltaTime; fpsRead.Set(); }, null);
                    // If the main thread does not answer within 500 ms, or the delta is near 0,
                    // fps stays -1. A delta of 0.0167 s gives 1 / 0.0167 ≈ 59.9, which truncates
                    // to 59.
                    if (fpsRead.WaitOne(500) && deltaTime > 0.0001f)
                    {
                        fps = (int)(1.0f / deltaTime);
                    }
                }
                catch (Exception) { }

                string statusJson = "{\"status\":\"ok\",\"entities\":" + count + ",\"zombies\":" + zombies + ",\"players\":" + players + ",\"heap_mb\":" + heapMb + ",\"fps\":" + fps + "}";
                byte[] sb = Encoding.UTF8.GetBytes(statusJson);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = sb.Length;
                response.OutputStream.Write(sb, 0, sb.Length);
                response.Close();
                return;
            }

            // Always replaced below, by the executed JSON or the ready JSON.
            string jsonResponse = "OK";

            if (!string.IsNullOrEmpty(cmd))
            {
                // Surrounding whitespace is removed before the command is queued and echoed.
                cmd = cmd.Trim();

                // Safe main-thread dispatch using ThreadManager to ensure ZERO freezing and thread safety!
                ThreadManager.MainThreadTaskFunctionDelegate mainThreadTask = delegate (object pTask) {
                    ChatCommandHandler.Execute(cmd);
                };
                // ชื่องานไม่ซ้ำกัน: คำสั่งหลายคำสั่งในเฟรมเดียวกัน (ของขวัญรัวๆ) ต้องรันครบทุกคำสั่ง
                string taskId = "TikTokCmd" + Guid.NewGuid().ToString("N");
                // The reply is sent without waiting for the task, so "executed" means queued. The
                // command runs on a later main-thread update, and its own failures never reach
                // this response.
                ThreadManager.AddSingleTaskMainThread(taskId, mainThreadTask, null);

                // Quotes in the echoed command are escaped with a backslash, so the JSON string
                // stays closed.
                jsonResponse = "{\"status\":\"executed\",\"command\":\"" + cmd.Replace("\"", "\\\"") + "\"}";
            }
            else
            {
                // A request with no command acts as a health check and returns a fixed ready
                // message.
                jsonResponse = "{\"status\":\"ready\",\"game\":\"7 Days to Die\",\"bridge\":\"TikTokStreamerBridge v1.0\"}";
            }

            byte[] buffer = Encoding.UTF8.GetBytes(jsonResponse);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.Close();
        }
        catch (Exception ex)
        {
            // Sets 500 and closes if possible. If the response was already closed or its headers
            // were already sent, this fails quietly, and the error is only logged.
            try
            {
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
            catch { }
            UnityEngine.Debug.LogError("[TikTokStreamerBridge] Request error: " + ex.Message);
        }
        finally
        {
            // Runs after every exit path, including early returns and caught errors, so finished
            // catches up with started once a handler ends.
            System.Threading.Interlocked.Increment(ref reqFinished);
        }
    }
}
