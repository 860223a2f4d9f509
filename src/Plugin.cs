/*
 * Exposes the character animation and outfit commands that arrive over HTTP, acting on the maker's
 * character or on the characters of a studio scene. Studio characters are cached in a list ordered
 * by object key, and a signature of the key set decides when that list is rebuilt. Per-character
 * animation state is kept in _animStates under that list's dense indices. AnimTick runs on the
 * game thread: it replays any pending animation, refreshes the studio list and renders screenshots
 * that HTTP threads queued and wait on. ExecuteBatch runs text commands against character 0, then
 * calls AssignCoordinate once and flags the maker UI for refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using AIChara;
using CharaCustom;
using Studio;

namespace HS2_ZALNEZOSlotCommandServer
{
    [BepInPlugin("ACGManageraCommand", "ZALNEZO 管理器配到专属指令服务高级功能必备", Ver)]
    [HelpURL("https://docs.example/help/page/04-%E4%BA%91%E7%AB%AF%E6%8F%92%E4%BB%B6%E5%BA%93%E4%BD%BF%E7%94%A8%E6%96%87%E6%A1%A3.md")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Index of the character most recently played or stepped. The Current* properties read it,
        /// and ServeAnimCurrent falls back to it when no chara is given. A maker reset sets it back
        /// to 0.
        /// </summary>
        int _lastChara;
        /// <summary>
        /// Paired with _animReplayChara. It is set after a group change or a studio reset, and the
        /// next AnimTick plays it once more and then clears both fields.
        /// </summary>
        string _animReplayAnim;
        /// <summary>
        /// Frame counter in studio mode; the character list is refreshed whenever it reaches a
        /// multiple of 30.
        /// </summary>
        int _animStudioFrame;

        /// <summary>
        /// Used both in the BepInPlugin attribute and as the "version" field of the animation
        /// manifest.
        /// </summary>
        public const string Ver = "4.5.18";

        ConfigEntry<int> _port;
        ConfigEntry<bool> _bgAuto, _bgDust, _bgFollow, _bgFlat;
        ConfigEntry<string> _bgColor;
        ConfigEntry<bool> _lightAuto;
        ConfigEntry<string> _lightColor;
        ConfigEntry<float> _lightPower, _lightRotX, _lightRotY;
        static bool _bgFlatState;           // 当前是否处于纯色背景状态
        static UnityEngine.Shader _origBgShader, _origMapBgShader;
        static bool _bgDustState;
        float _bgPollNext;
        ConfigEntry<float> _camWait;
        HttpListener _listener;
        System.Threading.Thread _thread;
        volatile bool _running;
        byte[] _pendingPng;
        static Plugin _instance;

        static ConfigEntry<int> _settleFrames, _stableFrames;
        static ConfigEntry<float> _stableMs;
        float _winTime;             // 采集窗累计时长
        float _winMaxMs;            // 采集窗内当前最大 ||Δ||
        float _lastMaxMs;           // 上一帧 ||Δ||
        int _winFrames;
        string _dragToast;
        float _dragToastUntil;
        float _renderGcNext;

        static Dictionary<string, string> _mannequinQp;
        static Color? _fixedBg;
        static bool _fixedBgActive;
        const float CamFov = 30f;
        static System.Reflection.PropertyInfo _loadEndProp;
        static bool _loadFlagProbed;
        static bool _loadFlagWarned;
        static float _applyStamp;
        static volatile bool _reloadBusy;
        ExportJob _exportJob;
        const string BaseGameGuid = "['BASE'GAME'ITEM']";
        ExportJob _thumbsJob;
        static List<ThumbItem> _itemsCache;
        static Dictionary<string, UarSlot> _uarCache;
        static int _failNoSrc, _failLoadNull, _failEx, _failEncode;
        static int _okListinfo, _okUi;

        /// <summary>
        /// Win32 console handle and mode functions, declared for direct use by this class.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int nStdHandle);
        [DllImport("kernel32.dll")]
        static extern bool GetConsoleMode(IntPtr h, out uint mode);
        [DllImport("kernel32.dll")]
        static extern bool SetConsoleMode(IntPtr h, uint mode);

        /// <summary>
        /// Each of these properties reads the state of _lastChara through GetAnimState.
        /// </summary>
        public int LastChara { get { return _lastChara; } }
        public string CurrentGroup { get { return GetAnimState(_lastChara).Group; } }
        public string CurrentAnim { get { return GetAnimState(_lastChara).Anim; } }
        public int CurrentIndex { get { return GetAnimState(_lastChara).Index; } }
        /// <summary>
        /// A character with no stored entry yields the default state. Its Group and Anim are null
        /// and its Index is 0, so callers must treat null Group as "nothing played yet".
        /// </summary>
        public CharaAnimState GetAnimState(int chara) { CharaAnimState s; return _animStates.TryGetValue(chara, out s) ? s : default(CharaAnimState); }

        /// <summary>
        /// Reports "studio" whenever a Studio instance exists, and "maker" otherwise, even outside
        /// the maker. AnimInMaker tells those two cases apart.
        /// </summary>
        public string AnimMode { get { return Singleton<Studio.Studio>.Instance != null ? "studio" : "maker"; } }
        public bool AnimInMaker { get { return Singleton<CustomBase>.Instance != null; } }
        /// <summary>
        /// The animation group database file lives in the BepInEx config folder.
        /// </summary>
        static string AnimGroupsPath { get { return Path.Combine(Paths.ConfigPath, "HS2ACGManagera.groups.json"); } }

        void InitAnim()
        {
            // Loads the group database, or creates it if missing; its messages go to the log with
            // the Anim prefix.
            AnimDb.LoadOrCreate(AnimGroupsPath, msg => Log("[SlotCmd][Anim] " + msg));
        }

        // 演播室角色清单：按对象键排序，仅收有 charInfo 的 OCIChar；键集合不变时跳过
        void RefreshAnimStudioCharas()
        {
            // Outside a studio scene the cache is emptied only once, while the signature is still
            // nonzero, so later calls return at once.
            var studio = Singleton<Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
            {
                if (_animStudioSignature != 0)
                {
                    _animStudioCharas.Clear();
                    _animStudioSignature = 0;
                    _animStates.Clear();
                }
                return;
            }
            var dic = studio.dicObjectCtrl;
            // The signature folds the entry count and every key, in enumeration order, as
            // sig*31+key with int wrap-around. Example: two keys 1 and 2 give 2*31+1=63, then
            // 63*31+2=1955. An equal signature skips the rebuild.
            int sig = dic.Count;
            foreach (int key in dic.Keys) sig = sig * 31 + key;
            if (sig == _animStudioSignature) return;
            // The entries are copied and sorted by object key, so the same scene always yields the
            // same character order.
            var entries = new List<KeyValuePair<int, ObjectCtrlInfo>>(dic);
            entries.Sort((a, b) => a.Key.CompareTo(b.Key));
            _animStudioCharas.Clear();
            int n = 0;
            foreach (var kv in entries)
            {
                // Only OCIChar entries with a charInfo are kept, and n counts only those, so
                // indices are dense. Example: keys 3 (an item), 5 and 9 (characters) map to
                // indices 0 and 1.
                var oc = kv.Value as OCIChar;
                if (oc == null || oc.charInfo == null) continue;
                _animStudioCharas.Add(new KeyValuePair<int, OCIChar>(n++, oc));
            }
            _animStudioSignature = sig;
            // Stored states are keyed by list index, and after a rebuild an index may point to
            // another character, so all of them are dropped.
            _animStates.Clear();
        }

        /// <summary>
        /// In maker mode only index 0 is valid. In studio mode the index must fall inside the
        /// cached list.
        /// </summary>
        public bool IsValidAnimChara(int index) { return AnimMode == "studio" ? index >= 0 && index < _animStudioCharas.Count : index == 0; }
        public List<object> GetAnimCharaList()
        {
            var l = new List<object>();
            // Outside the studio the list holds a single entry, index 0, named "maker" or "(not in
            // maker)".
            if (AnimMode != "studio") { l.Add(new Dictionary<string, object> { { "index", 0 }, { "name", AnimInMaker ? "maker" : "(not in maker)" } }); return l; }
            for (int i = 0; i < _animStudioCharas.Count; i++)
            {
                string full = null;
                // Any failure while reading the name leaves full null, and the entry is then
                // labelled "chara i".
                try { full = _animStudioCharas[i].Value.charInfo.fileParam.fullname; } catch { }
                l.Add(new Dictionary<string, object> { { "index", i }, { "name", string.IsNullOrEmpty(full) ? ("chara " + i) : full } });
            }
            return l;
        }
        ChaControl ResolveAnimChara(int index, out string err)
        {
            err = null;
            // In maker mode a nonzero index only records a warning and still returns the maker
            // character. A missing chaCtrl replaces the warning, so callers test the result for
            // null and not err.
            if (AnimMode != "studio")
            {
                if (index != 0) err = "maker mode only has chara 0, ignored";
                var mc = Singleton<CustomBase>.Instance != null ? Singleton<CustomBase>.Instance.chaCtrl : null;
                if (mc == null) err = "not in character maker";
                return mc;
            }
            // An empty cache can also mean AnimTick has not refreshed it yet since the scene
            // loaded.
            if (_animStudioCharas.Count == 0) { err = "no characters in studio scene (cache not refreshed yet?)"; return null; }
            if (index < 0 || index >= _animStudioCharas.Count) { err = "chara index out of range (0.." + (_animStudioCharas.Count - 1) + ")"; return null; }
            return _animStudioCharas[index].Value.charInfo;
        }
        void AnimTick()
        {
            // The fields are cleared before playing, so a replay happens at most once. A failed
            // resolve or a missing animBody simply drops it.
            if (_animReplayChara >= 0)
            {
                var c = _animReplayChara;
                var anim = _animReplayAnim;
                _animReplayChara = -1;
                _animReplayAnim = null;
                string err;
                var ch = ResolveAnimChara(c, out err);
                if (ch != null && anim != null && ch.animBody != null) ch.AnimPlay(anim);
            }
            // 演播室每 30 帧刷新一次角色清单；不在演播室时每帧刷新（清空）
            if (AnimMode == "studio") { _animStudioFrame++; if (_animStudioSignature < 0 || _animStudioFrame % 30 == 0) RefreshAnimStudioCharas(); }
            else RefreshAnimStudioCharas();
            // Every queued shot is served in the same tick. Done is set even after an exception,
            // so the waiting HTTP thread always wakes up.
            AnimShotRequest req;
            while (_animShotQueue.TryDequeue(out req))
            {
                try { req.Png = CaptureAnimPng(); }
                catch (Exception ex) { req.Error = ex.Message; }
                req.Done.Set();
            }
        }
        void ServeAnimShot(HttpListenerContext ctx, System.Collections.Specialized.NameValueCollection q)
        {
            // HTTP 线程不碰 Texture2D：入队 → AnimTick 主线程采集 → 在此线程回写响应
            var req = new AnimShotRequest();
            // The HTTP thread blocks for up to 10000 ms. If AnimTick has not finished the capture
            // by then, it answers 408.
            _animShotQueue.Enqueue(req);
            if (!req.Done.Wait(10000))
                SafeWrite(ctx, 408, Json.Err("shot timeout — is the game running?"));
            else if (req.Error != null)
                SafeWrite(ctx, 500, Json.Err("shot failed: " + req.Error));
            else
            {
                // The PNG bytes are written straight to the response, with a permissive CORS
                // header and an exact content length.
                var resp = ctx.Response;
                resp.ContentType = "image/png";
                resp.AddHeader("Access-Control-Allow-Origin", "*");
                resp.ContentLength64 = req.Png.Length;
                resp.OutputStream.Write(req.Png, 0, req.Png.Length);
                resp.Close();
            }
        }
        byte[] CaptureAnimPng()
        {
            // Uses the main camera, or else the first enabled camera from allCameras.
            var cam = Camera.main;
            if (cam == null)
            {
                foreach (var c in Camera.allCameras)
                    if (c != null && c.enabled) { cam = c; break; }
            }
            if (cam == null) throw new Exception("No enabled camera found");
            // Renders at the current screen size into a temporary render texture with a 24-bit
            // depth buffer.
            int w = Screen.width, h = Screen.height;
            var rt = RenderTexture.GetTemporary(w, h, 24);
            var prevTarget = cam.targetTexture;
            var prevActive = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                // The camera's own target is restored right after Render. The finally block
                // restores it again in case Render throws.
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = prevTarget;
                // ReadPixels copies from the active render texture, so rt must be made active
                // before the read.
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                tex.Apply();
            }
            finally
            {
                // The previous active render texture comes back and the temporary one is released,
                // whether or not the capture succeeded.
                RenderTexture.active = prevActive;
                RenderTexture.ReleaseTemporary(rt);
                if (cam != null) cam.targetTexture = prevTarget;
            }
            // Encoding happens after the render state is restored. The Texture2D is destroyed, and
            // an empty result counts as a failure.
            var png = tex.EncodeToPNG();
            UnityEngine.Object.Destroy(tex);
            if (png == null || png.Length == 0) throw new Exception("PNG encode failed");
            return png;
        }
        /// <summary>
        /// Returns null when the key is absent or the value does not parse. Invariant culture means
        /// "0.5" is accepted and "0,5" is not.
        /// </summary>
        static float? AnimFloat(System.Collections.Specialized.NameValueCollection q, string key)
        {
            string s = q[key];
            if (string.IsNullOrEmpty(s)) return null;
            float v;
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return null;
            return v;
        }
        string ServeAnimPlay(System.Collections.Specialized.NameValueCollection q)
        {
            // The default chara is 0; the default index of -1 means "no index given".
            int chara = ParseInt(q["chara"], 0);
            string group = q["group"], anim = q["anim"];
            int index = ParseInt(q["index"], -1);
            if (group == null) return Json.Err("missing 'group' parameter");
            string err;
            var cha = ResolveAnimChara(chara, out err);
            if (cha == null) { Log("[SlotCmd][Anim] /play ignored: " + err); return Json.Err(err); }
            var gi = AnimDb.FindGroup(group);
            if (gi == null) { Log("[SlotCmd][Anim] /play: unknown group '" + group + "'"); return Json.Err("unknown group '" + group + "'"); }
            // Changes are made on st and then written back to _animStates[chara] once a clip is
            // chosen.
            CharaAnimState st = GetAnimState(chara);
            // Loading a new group restarts the index at 0; a request with neither a name nor a
            // valid index loads nothing. Staying in the same group keeps the loaded controller and
            // the stored index.
            bool groupChanged = st.Group != gi.Name; if (groupChanged && (anim != null || index >= 0 && index < gi.Anims.Count)) { cha.LoadAnimation(gi.Bundle, gi.Asset, gi.Manifest); st.Index = 0; }
            // A clip name takes priority; the index is used only when no name was given and it
            // fits the group.
            if (anim == null && index >= 0 && index < gi.Anims.Count) { st.Index = index; anim = gi.Anims[index]; }
            if (anim == null) { Log("[SlotCmd][Anim] /play: no anim given / index out of range"); return Json.Err("no anim given / index out of range"); }
            // The index is recomputed from the name, so a name missing from the group stores -1. A
            // later step of +1 then lands on (0 % n + n) % n = 0.
            st.Group = gi.Name; st.Anim = anim; st.Index = gi.Anims.IndexOf(anim); _animStates[chara] = st; _lastChara = chara;
            // The clip plays at once. After a group change it is also queued so the next AnimTick
            // plays it again.
            cha.AnimPlay(anim); if (groupChanged) { _animReplayChara = chara; _animReplayAnim = anim; }
            return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "played" } });
        }
        string ServeAnimStep(System.Collections.Specialized.NameValueCollection q, int delta)
        {
            // Stepping needs a group already played for this character. Missing state gives a null
            // Group, which FindGroup is expected not to match.
            int chara = ParseInt(q["chara"], 0);
            string err; var cha = ResolveAnimChara(chara, out err);
            if (cha == null) return Json.Err(err);
            CharaAnimState st = GetAnimState(chara);
            var gi = AnimDb.FindGroup(st.Group);
            if (gi == null || gi.Anims.Count == 0) return Json.Err("no current group (play a group first)");
            // The double modulo keeps the result in 0..count-1 for negative steps too. Example:
            // index 0, delta -1, count 5 gives (-1 % 5 + 5) % 5 = 4; index 4, delta +1 gives 0.
            int ni = ((st.Index + delta) % gi.Anims.Count + gi.Anims.Count) % gi.Anims.Count;
            // With a one-clip group, or a delta that is a multiple of the count, nothing is
            // replayed once a clip is set.
            if (ni == st.Index && st.Anim != null) return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "unchanged" } });
            if (cha.animBody == null) return Json.Err("animBody not ready");
            st.Group = gi.Name; st.Index = ni; st.Anim = gi.Anims[ni]; _animStates[chara] = st; _lastChara = chara;
            cha.AnimPlay(st.Anim);
            return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "played" } });
        }
        string ServeAnimReset(System.Collections.Specialized.NameValueCollection q)
        {
            int chara = ParseInt(q["chara"], 0);
            string err; var cha = ResolveAnimChara(chara, out err);
            if (cha == null) return Json.Err(err);
            if (AnimMode != "studio")
            {
                // 造型器：依次切换 脸/身体/心情 动画号，最后恢复本镜原 poseNo
                int pose = Singleton<CustomBase>.Instance.poseNo;
                Singleton<CustomBase>.Instance.ChangeAnimationNo(20, false);
                Singleton<CustomBase>.Instance.ChangeAnimationNo(2, false);
                Singleton<CustomBase>.Instance.ChangeAnimationNo(1, false);
                Singleton<CustomBase>.Instance.ChangeAnimationNo(pose, false);
                // A maker reset forgets every stored state and points _lastChara back at 0.
                _animStates.Clear(); _lastChara = 0;
                return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "reset" } });
            }
            CharaAnimState st = GetAnimState(chara);
            // A studio reset reloads the group's controller and replays the stored clip. It also
            // queues a replay for the next AnimTick, as a group change does.
            if (st.Group == null || st.Anim == null) return Json.Err("no current anim (play something first)");
            var gi = AnimDb.FindGroup(st.Group);
            if (gi == null) return Json.Err("group '" + st.Group + "' not found");
            cha.LoadAnimation(gi.Bundle, gi.Asset, gi.Manifest);
            cha.AnimPlay(st.Anim);
            _animReplayChara = chara; _animReplayAnim = st.Anim;
            return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "reset" } });
        }
        string ServeAnimReload()
        {
            // Reloading re-reads the database file but keeps every stored per-character state.
            AnimDb.LoadOrCreate(AnimGroupsPath, m => Log("[SlotCmd][Anim] " + m));
            return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "reloaded" } });
        }
        string ServeAnimStateSet(System.Collections.Specialized.NameValueCollection q)
        {
            int chara = ParseInt(q["chara"], 0);
            string err; var cha = ResolveAnimChara(chara, out err);
            if (cha == null) return Json.Err(err);
            // Each value is applied only when it is present and parses. No clamping is done here;
            // the raw float is passed through.
            float? w = AnimFloat(q, "wetness"), bl = AnimFloat(q, "blush"), gl = AnimFloat(q, "gloss"), nip = AnimFloat(q, "nip"), tears = AnimFloat(q, "tears");
            if (w != null) cha.wetRate = w.Value;
            if (bl != null) cha.ChangeHohoAkaRate(bl.Value);      // 脸颊潮红
            if (gl != null) cha.skinGlossRate = gl.Value;          // 皮肤光泽
            if (nip != null) cha.ChangeNipRate(nip.Value);
            if (tears != null) cha.ChangeTearsRate(tears.Value);  // 眼泪
            return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "set" } });
        }
        string ServeAnimClothes(System.Collections.Specialized.NameValueCollection q)
        {
            // Slot and state are checked before the character is resolved, so bad values are
            // rejected in any mode.
            int slot = ParseInt(q["slot"], -1), state = ParseInt(q["state"], -1);
            if (slot < 0 || slot > 7 || state < 0 || state > 2) return Json.Err("slot must be 0-7 and state 0-2 (0=on,1=half,2=off)");
            int chara = ParseInt(q["chara"], 0); string err; var cha = ResolveAnimChara(chara, out err);
            if (cha == null) return Json.Err(err);
            cha.SetClothesState(slot, (byte)state, true);
            return Json.Ok(new Dictionary<string, object> { { "ok", true }, { "msg", "set" } });
        }
        string ServeAnimCurrent(System.Collections.Specialized.NameValueCollection q)
        {
            // A missing or negative chara falls back to the last character that was played.
            int chara = ParseInt(q["chara"], -1); if (chara < 0) chara = _lastChara;
            if (!IsValidAnimChara(chara)) return Json.Err("chara index out of range");
            CharaAnimState st = GetAnimState(chara);
            return Json.Ok(new Dictionary<string, object> {
                { "mode", AnimMode }, { "inMaker", AnimInMaker }, { "chara", chara },
                { "group", st.Group }, { "anim", st.Anim }, { "index", st.Index } });
        }
        string ServeAnimManifest()
        {
            // Lists every group with its clip names, together with the current mode and character
            // list.
            var groups = new List<object>();
            foreach (var g in AnimDb.Groups)
                groups.Add(new Dictionary<string, object> {
                    { "name", g.Name }, { "bundle", g.Bundle }, { "asset", g.Asset },
                    { "count", g.Anims.Count }, { "anims", g.Anims } });
            var manifest = new Dictionary<string, object> {
                { "plugin", "HS2_ZALNEZOSlotCommandServer" }, { "version", Ver },
                { "mode", AnimMode }, { "inMaker", AnimInMaker }, { "charas", GetAnimCharaList() },
                { "groups", groups } };
            return Json.Ok(manifest);
        }

        // =====================================================================
        //  /batch —— 同一角色多条指令
        // =====================================================================
        internal string ExecuteBatch(string[] lines)
        {
            // One result entry is produced per input line, with a per-line ok flag, so a failing
            // line does not stop the ones after it.
            var results = new List<Dictionary<string, object>>();
            ChaControl target = null;
            foreach (var raw in lines)
            {
                // Tokens are split on spaces and tabs with empty entries removed, so repeated
                // whitespace is harmless.
                var p = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var one = new Dictionary<string, object> { { "cmd", raw }, { "ok", false } };
                try
                {
                    if (p.Length == 0) throw new Exception("empty command");
                    // The target is resolved lazily on the first non-empty line. If GetTarget
                    // throws, only that line fails and the next line tries again.
                    if (target == null) { target = GetTarget(0); one["chara"] = target.fileParam.fullname; }
                    switch (p[0].ToLowerInvariant())
                    {
                        case "clothes":
                            one["result"] = DoClothes(target, p); break;
                        case "accessory":
                            one["result"] = DoAccessory(target, p); break;
                        case "hair":
                            one["result"] = DoHair(target, p); break;
                        case "resetcolors":
                            DoResetClothesColors(target, p); break;
                        case "resetcolorsacc":
                            DoResetAccessoryColors(target, p); break;
                        case "colorsfrom":
                            DoColorsFromCard(target, p, false); break;
                        case "colorsfromacc":
                            DoColorsFromCard(target, p, true); break;
                        case "applypart":     // name [slot]
                            // The name is every token after the op. With more than two tokens, a
                            // final slot token is split off as the slot. Example: "applypart a%20b
                            // S", with S a slot token, yields name "a b" and slot S. "applypart S"
                            // alone treats S as the name.
                            var partName = string.Join(" ", p.Skip(1));
                            var partSlot = (p.Length > 2 && IsSlotToken(p[p.Length - 1])) ? p[p.Length - 1] : null;
                            if (partSlot != null) partName = string.Join(" ", p.Skip(1).Take(p.Length - 2));
                            one["result"] = LibraryCard.Apply(target, Uri.UnescapeDataString(partName).Trim('"'), false, partSlot);
                            break;
                        case "wearset":       // name
                            // The set name is URL-unescaped and surrounding double quotes are
                            // trimmed, as for applypart.
                            var ws = Uri.UnescapeDataString(string.Join(" ", p.Skip(1))).Trim('"');
                            one["result"] = WearSetFromCard(target, ws);
                            break;
                        case "faceitem":      // faceitem cat id [slot]
                            // A missing cat or id token throws while indexing and is reported as
                            // that line's error. Negative or unparsable values fail with "bad
                            // cat/id".
                            int fcat = ParseInt(p[1], -1), fwid = ParseInt(p[2], -1);
                            if (fcat < 0 || fwid < 0) throw new Exception("bad cat/id");
                            // Only the fourth token is considered as a slot.
                            string fslot = (p.Length > 3 && IsSlotToken(p[3])) ? p[3] : null;
                            LibraryCard.ApplyFaceItem(target, fcat, fwid, fslot);
                            one["result"] = "faceitem cat=" + fcat + " id=" + fwid + (fslot != null ? " slot=" + fslot : ""); Log($"[SlotCmd] faceitem cat={fcat} id={fwid}{(fslot != null ? " slot=" + fslot : "")}");
                            break;
                        case "savepart":
                            DoSavePart(target, p, false); break;
                        case "savepartacc":
                            DoSavePart(target, p, true); break;
                        case "light":  // light r g b [power] [rotx] [roty] → ApplySceneColorQp
                            if (p.Length < 4) throw new Exception("usage: light <r> <g> <b> [power] [rotx] [roty]");
                            // The colour is packed into "r,g,b" and the optional tokens are added
                            // as power, rotx and roty, so batch lines share the query-string path
                            // of ApplySceneColorQp.
                            var lqp = new Dictionary<string, string> { { "light", p[1] + "," + p[2] + "," + p[3] } };
                            if (p.Length > 4) lqp["power"] = p[4];
                            if (p.Length > 5) lqp["rotx"] = p[5];
                            if (p.Length > 6) lqp["roty"] = p[6];
                            one["result"] = ApplySceneColorQp(lqp); break;
                        case "bg":     // bg r g b → ApplySceneColorQp
                            if (p.Length < 4) throw new Exception("usage: bg <r> <g> <b>");
                            var bqp = new Dictionary<string, string> { { "bg", p[1] + "," + p[2] + "," + p[3] } };
                            one["result"] = ApplySceneColorQp(bqp); break;
                        case "bgdust":  // bgdust on|off → 写 BgDust 配置
                            // Only the exact lowercase strings on, off, 1 and 0 are accepted. The
                            // command only writes the config entry.
                            if (p.Length < 2 || (p[1] != "on" && p[1] != "off" && p[1] != "1" && p[1] != "0"))
                                throw new Exception("usage: bgdust on|off");
                            bool dustOn = (p[1] == "on" || p[1] == "1");
                            _bgDust.Value = dustOn;
                            one["result"] = "bgdust=" + (dustOn ? "1" : "0") + "（已写 BgDust 配置）";
                            break;
                        case "bgflat":  // bgflat on|off → 写 BgFlat 配置
                            if (p.Length < 2 || (p[1] != "on" && p[1] != "off" && p[1] != "1" && p[1] != "0"))
                                throw new Exception("usage: bgflat on|off");
                            bool flatOn = (p[1] == "on" || p[1] == "1");
                            _bgFlat.Value = flatOn;
                            one["result"] = "bgflat=" + (flatOn ? "1" : "0") + "（已写 BgFlat 配置）";
                            break;
                        default:
                            throw new Exception("unknown op: " + p[0]);
                    }
                    one["ok"] = true;
                }
                catch (Exception ex) { one["error"] = ex.GetBaseException().Message; LogWarn("[SlotCmd] batch 指令异常(完整堆栈): " + (p.Length > 0 ? p[0] : "") + "\n" + ex); }
                results.Add(one);
            }
            // A summary line is logged only when the batch has at least one line.
            if (lines.Length > 0) Log("[SlotCmd] /batch " + lines.Length + " 行 target=" + (target == null ? "?" : target.fileParam.fullname) + " sex=" + (target == null ? "?" : target.sex.ToString()) + ": " + string.Join(" | ", lines));
            // 收尾：整体套一次 AssignCoordinate，再通知造型器刷新 UI
            if (target != null)
            {
                // AssignCoordinate runs once after all lines, and only if a target was resolved.
                // If it fails, an extra "assign" entry is appended to the results.
                try { target.AssignCoordinate(); }
                catch (Exception e) { results.Add(new Dictionary<string, object> { { "cmd", "assign" }, { "ok", false }, { "error", e.Message } }); }
            }
            // Flags the maker to rebuild its UI and accessory list. Errors are ignored, and the
            // step is skipped outside the maker.
            try { var cc = Singleton<CustomBase>.Instance; if (cc != null) { cc.updateCustomUI = true; cc.forceUpdateAcsList = true; } } catch { }
            return Json.Ok(new Dictionary<string, object> { { "results", results } });
        }
        string DoClothes(ChaControl cha, string[] p)
        {
            // The second token is the clothing kind and the third the item id. An id of 0 means
            // take the piece off.
            int kind = ParseInt(p[1], -1), id = ParseInt(p[2], -1);
            if (id < 0) throw new Exception("bad id");
            bool naked = (id == 0);
            // RequireIdx checks kind before either branch runs, so the undress path is
            // bounds-checked too.
            var part = cha.nowCoordinate.clothes.parts[RequireIdx(kind, cha.nowCoordinate.clothes.parts.Length, "kind")];
            int before = part.id;
            if (naked)
            {   // id 0 = 脱掉
                cha.ChangeClothes(kind, 0, false);
                Log($"[SlotCmd] clothes 脱 kind={kind} ({before}→0)");
                return $"kind={kind} 脱 ({before}→0)";
            }

            // The item category comes from the character's sex and the kind, and the precheck runs
            // on that category before anything changes.
            var cat = ClothesCat(cha.sex, kind);
            LibraryCard.ItemPrecheck(cha, (int)cat, id, id, null);
            // part.id is set before the colours. Colours come from up to three extra tokens;
            // without them, prefab defaults are attempted instead.
            part.id = id;
            if (p.Length > 3)
                ApplyClothesColors(part, p[3], p.Length > 4 ? p[4] : null, p.Length > 5 ? p[5] : null);
            else
                TryApplyPrefabDefaults(cha, kind, id, part);
            cha.ChangeClothes(kind, id, false);
            // The id is read back after ChangeClothes. A mismatch throws, so the batch line is
            // marked failed. Example: asking for id 105 and reading 0 reports 期望id=105 回读=0.
            int after = cha.nowCoordinate.clothes.parts[kind].id;
            Log($"[SlotCmd] clothes kind={kind} id={id} cat={(int)cat} ({before}→{after})");
            if (after != id) throw new Exception($"clothes 未穿上: kind={kind} 期望id={id} 回读={after} cat={(int)cat}");
            return $"kind={kind} id={id} ({before}→{after})";
        }
        /// <summary>
        /// The comparison is case-insensitive: the token is lowered before the SlotTokens lookup,
        /// and null never matches.
        /// </summary>
        static bool IsSlotToken(string s) { return s != null && SlotTokens.Contains(s.ToLowerInvariant()); }

        /// <summary>
        /// Accepts 0..max-1 and returns the value unchanged. Example: v=8 with max=8 throws with
        /// the message "kind 越界: 8（合法 0-7）".
        /// </summary>
        static int RequireIdx(int v, int max, string what)
        {
            if (v < 0 || v >= max) throw new Exception(what + " 越界: " + v + "（合法 0-" + (max - 1) + "）");
            return v;
        }
    }
}
