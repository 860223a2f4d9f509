/*
 * Holds the plugin's static lookup tables, shared state and small job types, plus standalone
 * helpers that translate remapped mod ids, cache thumbnails and hash strings with FNV-1a. One
 * table maps category labels to a bone name followed by numeric strings, and another lists
 * thumbnail categories as numeric id, group and label. The float helpers read invariant-culture
 * numbers from string arrays wrapped in small structs and fall back to a default. The job classes
 * carry a result, an error and a ManualResetEventSlim so one thread can wait for another. A
 * Harmony prefix takes over background recoloring in flat mode, and a coroutine waits for the
 * editor panel before applying lighting and the configured background color twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The six slot tokens, kept in a HashSet so a membership check costs the same whatever the
        /// token.
        /// </summary>
        static HashSet<string> SlotTokens = new HashSet<string> {
            "eye_l","eye_r","face_paint_0","face_paint_1","body_paint_0","body_paint_1"
        };
        /// <summary>
        /// A fixed file name under the temp directory, so every run of the plugin reuses the same
        /// backup file.
        /// </summary>
        static string _backupPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "slotcmd_render_backup.png");
        /// <summary>
        /// Each value holds six strings: a bone name first, then five numbers kept as text. Some
        /// keys share an identical entry, for example the two head-set keys both point at
        /// cf_J_Head_s with 1.0.
        /// </summary>
        static Dictionary<string, string[]> CamTab = new Dictionary<string, string[]>
        {
            {"上装",      new[]{"cf_J_Spine02_s", "1.2",  "30","5","30","0"}},
            {"内衣上",    new[]{"cf_J_Spine02_s", "0.9",  "30","2","30","0"}},
            {"胸部",      new[]{"cf_J_Spine03_s", "0.70", "30","5","30","0"}},
            {"下装",      new[]{"cf_J_Spine01_s", "1.2",  "30","8","30","0"}},
            {"内衣下",    new[]{"cf_J_Spine01_s", "0.9",  "30","3","30","0"}},
            {"腰部",      new[]{"cf_J_Spine01_s", "1.36", "30","0","30","0"}},
            {"腹部",      new[]{"cf_J_Spine01_s", "0.73", "30","20","30","0"}},
            {"背部",      new[]{"cf_J_Spine03_s", "1.02", "150","5","30","0"}},
            {"脖子",      new[]{"cf_J_Neck_s",    "0.7",  "30","-5","30","0"}},
            {"肩膀",      new[]{"cf_J_Shoulder02_s_L", "0.96", "120","5","30","0"}},
            {"胳膊",      new[]{"cf_J_ArmUp01_s_L", "0.74", "90","5","30","0"}},
            {"手套",      new[]{"cf_J_Hand_s_L",     "0.8", "30","5","30","0"}},
            {"手部",      new[]{"cf_J_Hand_s_R", "0.59", "30","5","30","0"}},
            {"裤袜",      new[]{"cf_J_LegUp01_s_L", "1.6", "30","12","30","0"}},
            {"腿部",      new[]{"cf_J_LegUp01_s_R",  "1.07", "60","8","30","0"}},
            {"袜子",      new[]{"cf_J_LegLow01_s_L","1.0", "30","15","30","0"}},
            {"鞋",        new[]{"cf_J_LegLow03_s_L","1.0",  "30","15","30","0"}},
            {"发型",      new[]{"cf_J_Head_s", "1.0",    "30","0","30","0"}},
            {"发型套装",  new[]{"cf_J_Head_s", "1.0",    "30","0","30","0"}},
            {"头部",      new[]{"cf_J_Head_s", "1.07",   "30","5","30","0"}},
            {"前发",      new[]{"cf_J_Head_s", "0.8",    "30", "-3","30","0"}},
            {"侧发",      new[]{"cf_J_Head_s", "0.8",  "90","0","30","0"}},
            {"后发",      new[]{"cf_J_Head_s", "0.9",  "150","0","30","0"}},
            {"接发",      new[]{"cf_J_Head_s", "0.8","150","-10","30","0"}},
            {"耳朵",      new[]{"cf_J_Head_s", "0.7",  "90","0","30","0"}},
            {"眼镜",      new[]{"cf_J_Head_s", "0.66","30","0","30","0"}},
            {"脸部",      new[]{"cf_J_Head_s", "0.79", "30", "-3","30","0"}},
            {"饰品套装",  new[]{"cf_J_Spine02_s",  "3.2",   "30",  "0","30","0"}},
            {"整身",      new[]{"cf_J_Spine02_s",  "3.2",   "30",  "0","30","0"}}
        };
        /// <summary>
        /// Every one of these thirteen labels is also a key of CamTab, so a camera lookup for any
        /// of them succeeds.
        /// </summary>
        static readonly HashSet<string> AcsRootCats = new HashSet<string> { "头部", "耳朵", "眼镜", "脸部", "脖子", "肩膀", "胸部", "腰部", "背部", "胳膊", "手部", "腿部", "腹部" };

        static int _reloadOldHeadId = -1;

        static readonly System.Diagnostics.Stopwatch _reloadSw = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Like _backupPath, this is a fixed temp file name that is the same on every run.
        /// </summary>
        static readonly string _exportBackup = Path.Combine(Path.GetTempPath(), "slotcmd_export_backup.png");

        /// <summary>
        /// Each entry is numeric category id, group name and display label; the groups used are
        /// Clothing, Face, Body, Hair and Accessory.
        /// </summary>
        static readonly Tuple<int, string, string>[] ThumbCats = {
            Tuple.Create(240, "Clothing", "上装"),   Tuple.Create(241, "Clothing", "下装"),
            Tuple.Create(242, "Clothing", "内衣上"), Tuple.Create(243, "Clothing", "内衣下"),
            Tuple.Create(244, "Clothing", "手套"),   Tuple.Create(245, "Clothing", "裤袜"),
            Tuple.Create(246, "Clothing", "袜子"),   Tuple.Create(247, "Clothing", "鞋"),
            Tuple.Create(140, "Clothing", "男上装"), Tuple.Create(141, "Clothing", "男下装"),
            Tuple.Create(144, "Clothing", "男手套"), Tuple.Create(147, "Clothing", "男鞋"),
            Tuple.Create(210, "Face", "女脸"),       Tuple.Create(211, "Face", "女脸皮肤"),
            Tuple.Create(212, "Face", "女脸细节"),   Tuple.Create(110, "Face", "男脸"),
            Tuple.Create(111, "Face", "男脸皮肤"),   Tuple.Create(112, "Face", "男脸细节"),
            Tuple.Create(121, "Face", "胡须"),       Tuple.Create(231, "Body", "女身体皮肤"),
            Tuple.Create(232, "Body", "女身体细节"), Tuple.Create(233, "Body", "女晒痕"),
            Tuple.Create(131, "Body", "男身体皮肤"), Tuple.Create(132, "Body", "男身体细节"),
            Tuple.Create(133, "Body", "男晒痕"),     Tuple.Create(334, "Body", "乳头"),
            Tuple.Create(335, "Body", "阴毛"),
            Tuple.Create(300, "Hair", "后发"),       Tuple.Create(301, "Hair", "前发"),
            Tuple.Create(302, "Hair", "侧发"),       Tuple.Create(303, "Hair", "接发"),
            Tuple.Create(313, "Face", "面妆"),       Tuple.Create(314, "Face", "眉毛"),
            Tuple.Create(315, "Face", "睫毛"),       Tuple.Create(316, "Face", "眼影"),
            Tuple.Create(317, "Face", "瞳孔"),       Tuple.Create(318, "Face", "眼线"),
            Tuple.Create(319, "Face", "瞳高光"),     Tuple.Create(320, "Face", "腮红"),
            Tuple.Create(322, "Face", "唇彩"),       Tuple.Create(323, "Face", "痣"),
            Tuple.Create(351, "Accessory", "头部饰品"), Tuple.Create(352, "Accessory", "耳饰"),
            Tuple.Create(353, "Accessory", "眼镜"),     Tuple.Create(354, "Accessory", "脸饰"),
            Tuple.Create(355, "Accessory", "颈饰"),     Tuple.Create(356, "Accessory", "肩饰"),
            Tuple.Create(357, "Accessory", "胸饰"),     Tuple.Create(358, "Accessory", "腰饰"),
            Tuple.Create(359, "Accessory", "背饰"),     Tuple.Create(360, "Accessory", "臂饰"),
            Tuple.Create(361, "Accessory", "手饰"),     Tuple.Create(362, "Accessory", "腿饰"),
            Tuple.Create(363, "Accessory", "腹饰"),
            Tuple.Create(348, "Clothing", "图案"),
            Tuple.Create(306, "Hair", "纹理")
        };

        /// <summary>
        /// Shared lock object, readonly so every thread locks on the same instance.
        /// </summary>
        private static readonly object _thumbsGate = new object();
        /// <summary>
        /// Starts as an empty string rather than null, so it can be read or concatenated without a
        /// null check.
        /// </summary>
        static string _lastThumbErr = "";

        static readonly Dictionary<string, FieldInfo> _cmpFieldCache = new Dictionary<string, FieldInfo>();


        /// <summary>
        /// The same ids as the Face and Body entries of ThumbCats, listed in ascending order.
        /// </summary>
        static readonly int[] FaceBodyCats = {110,111,112,121,131,132,133,210,211,212,231,232,233,313,314,315,316,317,318,319,320,322,323,334,335};

        static readonly byte[] CharaPatBytes = { 0x0F, 0xE3, 0x80, 0x90, 65,73,83,95,67,104,97,114,97, 0xE3, 0x80, 0x91 };
        static readonly byte[] ClothesPatBytes = { 0x11, 0xE3, 0x80, 0x90, 65,73,83,95,67,108,111,116,104,101,115, 0xE3, 0x80, 0x91 };
        static readonly byte[] KkexTailPat = { 0x04, 75, 75, 69, 120 };

        /// <summary>
        /// Returns the default when the index is past the end or the text does not parse. Invariant
        /// culture makes "1.5" parse the same on any locale. Example: with Items {"200","x"}, index
        /// 0 gives 200, while index 1 and index 2 both give d.
        /// </summary>
        static float GetFloatArg(int i, float d, ref CommandArgs a) { float v; return i < a.Items.Length && float.TryParse(a.Items[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }
        /// <summary>
        /// Same rule as GetFloatArg, but it reads the CameraArgs wrapper.
        /// </summary>
        static float GetCameraFloatArg(int i, float d, ref CameraArgs a) { float v; return i < a.Items.Length && float.TryParse(a.Items[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }



        /// <summary>
        /// Keeps at most four decimals, drops trailing zeros and always uses a dot: 1.23456 becomes
        /// "1.2346" and 2.0 becomes "2".
        /// </summary>
        internal static string FormatFloat(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Gives three decimals per component, comma-joined with no spaces: (1, 0.5, -0.25) becomes
        /// "1,0.5,-0.25".
        /// </summary>
        internal static string FormatVector3(Vector3 v) { return string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", v.x, v.y, v.z); }
        internal static string FormatFloatShort(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns the channels in r, g, b, a order as four strings, each formatted like
        /// FormatFloatShort.
        /// </summary>
        internal static List<object> ColorToList(Color col) { return new List<object>{FormatFloatShort(col.r), FormatFloatShort(col.g), FormatFloatShort(col.b), FormatFloatShort(col.a)}; }

        /// <summary>
        /// Unlike GetFloatArg this has no bounds check, so an index past Parts throws
        /// IndexOutOfRangeException; only a parse failure falls back to 0.
        /// </summary>
        private static float ParseLayoutFloat(int x, ref LayoutArgs a) { float vb; return float.TryParse(a.Parts[x], NumberStyles.Float, CultureInfo.InvariantCulture, out vb) ? vb : 0f; }

        /// <summary>
        /// Done starts unset, so a waiter blocks until whoever fills Png or Error sets it.
        /// </summary>
        public sealed class AnimShotRequest
        {
            public byte[] Png;
            public string Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// Work produces the string result and Tcs lets an awaiting caller receive it.
        /// </summary>
        private class Job
        {
            public Func<string> Work;
            public Action Fire;
            public TaskCompletionSource<string> Tcs;
            public byte[] Bin;
            /// <summary>
            /// The deadline is fixed in UTC when the job is constructed: 30 seconds after creation,
            /// not after it starts running.
            /// </summary>
            public DateTime Deadline = DateTime.UtcNow.AddSeconds(30);
        }


        /// <summary>
        /// Sw is created stopped and measures only when started, while Age starts running at
        /// construction and so counts the job's whole lifetime.
        /// </summary>
        private class RenderJob
        {
            public string Result;
            public Dictionary<string, object> CamInfo;
            public Exception Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public readonly Stopwatch Sw = new Stopwatch();
            public readonly Stopwatch Age = Stopwatch.StartNew();
        }

        /// <summary>
        /// Harmony prefix on ChangeBGColor; returning true runs the original method and returning
        /// false skips it.
        /// </summary>
        [HarmonyPatch(typeof(CharaCustom.CustomControl), "ChangeBGColor")]
        static class BgFlatChangePatch
        {
            static bool Prefix(CharaCustom.CustomControl __instance, Color color)
            {
                try
                {
                    // rendBG is private, so it is read by reflection on every call; if the field
                    // is missing, fRend is null and the chain below yields a null material.
                    FieldInfo fRend = typeof(CharaCustom.CustomControl).GetField("rendBG", BindingFlags.NonPublic | BindingFlags.Instance);
                    Renderer rb = fRend != null ? fRend.GetValue(__instance) as Renderer : null;
                    Material m = rb != null ? rb.material : null;
                    // The original runs when there is no material, or when flat mode is off and
                    // the shader has the _Color2 gradient property. Every other case is handled
                    // here.
                    if (m == null || (!_bgFlatState && m.HasProperty("_Color2"))) return true; // 开关关/原生渐变：原逻辑
                    if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", color);
                    // A scene object found by name gets the same _Color; if it is absent, only
                    // rendBG is recolored.
                    var rp = GameObject.Find("p_ai_mi_createBG00_00");
                    if (rp != null) { var rr = rp.GetComponent<Renderer>(); if (rr != null && rr.material.HasProperty("_Color")) rr.material.SetColor("_Color", color); }
                    // Stores the applied color in _fixedBg.
                    _fixedBg = color;
                    Log("[校光] 原生改色(UI) → Unlit 直写(rendBG+Map3D板): " + color.ToString());
                    return false;
                }
                catch (Exception ex)
                {
                    // Returns false on an exception as well, so the original method is skipped
                    // even when recoloring fails.
                    LogWarn("[校光] Unlit 直写异常: " + ex.Message);
                    return false;
                }
            }
        }

        static class FbsZombieGuardPatch
        {
            /// <summary>
            /// UnityEngine.Object overloads equality, so a destroyed object compares equal to null.
            /// The prefix then returns false and skips the original, and it does the same for an
            /// instance that is not a UnityEngine.Object at all.
            /// </summary>
            static bool Prefix(object __instance) { return (__instance as UnityEngine.Object) != null; }
        }

        class ExportJob
        {
            public string Result;
            public Exception Error;
            public int Total;
            /// <summary>
            /// Volatile, so a thread polling progress sees the latest count without taking a lock.
            /// </summary>
            public volatile int Finished;
            public bool All;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        class ThumbItem
        {
            public string Guid;
            public int Cat;
            public int Index;
            public int Slot;
            public string Name;
            public string Group;
            public string CatName;
            public string ThumbAB;
            public string ThumbTex;
            public string UiAB;
            public string UiTex;
            public string ZipmodPath;
        }

        class UarSlot { public string Guid; public int Slot; }

        /// <summary>
        /// Hand-built coroutine state machine with these states. 0 records the start time and polls
        /// for the editor panel; 1 keeps polling once per frame; 2 yields one more frame after the
        /// panel appears; 3 applies lighting and the background color; 4 reapplies the color after
        /// two real-time seconds. -1 means running and -2 means disposed.
        /// </summary>
        private sealed class AutoBgCoroutine : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int state;
            private object current;
            /// <summary>
            /// Owner must be set before the first MoveNext, because state 3 reads its lighting and
            /// color settings.
            /// </summary>
            public Plugin Owner;
            private Plugin.CommandArgs args;
            private float startTime;
            private CharaCustom.CustomBase customBase;
            private string colorText;
            private Color color;
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [DebuggerHidden]
            public AutoBgCoroutine(int initialState)
            {
                this.state = initialState;
            }

            /// <summary>
            /// Setting the state to -2 makes any later MoveNext fall into the default case and
            /// return false.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                this.args = default(Plugin.CommandArgs);
                this.customBase = null;
                this.colorText = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (this.state)
                {
                    case 0:
                        // startTime is taken only here, so the 10-second timeout counts from the
                        // first step and not from each poll.
                        this.state = -1;
                        this.startTime = Time.unscaledTime;
                        return this.WaitForPanel();
                    case 1:
                        this.state = -1;
                        return this.WaitForPanel();
                    // Yields null once more, giving the panel one extra frame after it is found
                    // and before light and color are applied.
                    case 2:
                        this.state = -1;
                        this.current = null;
                        this.state = 3;
                        return true;
                    case 3:
                        this.state = -1;
                        if (this.Owner._lightAuto != null && this.Owner._lightAuto.Value)
                        {
                            this.Owner.ApplyLight(this.customBase);
                        }
                        // An empty or whitespace BgColor turns the automatic background off; only
                        // the dust policy is applied, and the coroutine ends.
                        this.colorText = this.Owner._bgColor.Value.Trim();
                        if (this.colorText.Length == 0)
                        {
                            Plugin.ApplyDustPolicy();
                            return false;
                        }
                        // The text is split on commas into r,g,b in the 0-255 range. A missing or
                        // unparsable part falls back to 151. Example: "200,100" gives r 200/255, g
                        // 100/255 and b 151/255, with alpha fixed at 1.
                        this.args.Items = this.colorText.Split(new char[]
                        {
                            ','
                        });
                        this.color = new Color(Plugin.GetFloatArg(0, 151f, ref this.args) / 255f, Plugin.GetFloatArg(1, 151f, ref this.args) / 255f, Plugin.GetFloatArg(2, 151f, ref this.args) / 255f, 1f);
                        if (Plugin.ApplyBgColor(this.color, this.customBase))
                        {
                            Plugin.Log("[校光] 进捏人自动固定背景: " + this.colorText + "（General.BgColor，清空可关）");
                        }
                        // Waits two unscaled seconds, so a paused timeScale does not stall the
                        // second application in state 4.
                        this.current = new WaitForSecondsRealtime(2f);
                        this.state = 4;
                        return true;
                    // Applies the same color a second time with the stored customBase and ends the
                    // coroutine.
                    case 4:
                        this.state = -1;
                        if (Plugin.ApplyBgColor(this.color, this.customBase))
                        {
                            Plugin.Log("[校光] 自动背景二次确认已应用");
                        }
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Finds the panel and requires customCtrl as well. If the panel is missing it yields
            /// null to retry next frame from state 1, or gives up once more than 10 unscaled
            /// seconds have passed since state 0.
            /// </summary>
            private bool WaitForPanel()
            {
                this.customBase = UnityEngine.Object.FindObjectOfType<CharaCustom.CustomBase>();
                if (this.customBase == null || this.customBase.customCtrl == null)
                {
                    if (Time.unscaledTime - this.startTime > 10f)
                    {
                        Plugin.Log("[校光] 自动背景放弃：捏人面板 10s 未就绪");
                        return false;
                    }
                    this.current = null;
                    this.state = 1;
                    return true;
                }
                // Goes through state 2 instead of jumping to 3, which adds one frame of delay
                // after the panel is ready.
                this.current = null;
                this.state = 2;
                return true;
            }

            /// <summary>
            /// The state machine cannot restart; a new instance from AutoBgCo is needed for each
            /// run.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Starts in state 0 with Owner set, ready for StartCoroutine.
        /// </summary>
        IEnumerator AutoBgCo() { return new AutoBgCoroutine(0) { Owner = this }; }

        struct CommandArgs
        {
            public string[] Items;
        }

        struct CameraArgs
        {
            public string[] Items;
        }

        struct LayoutArgs
        {
            public string[] Parts;
        }

        public struct CharaAnimState
        {
            public string Group;
            public string Anim;
            public int Index;
        }
    }

    /// <summary>
    /// Reflection bridge to Sideloader's UniversalAutoResolver that translates a card's stored id
    /// into the locally assigned id.
    /// </summary>
    static class SideloaderUar
    {
        static bool _probed;
        static MethodInfo _tryGetOut;
        static MethodInfo _tryGetRet;
        static Func<object, object> _localSlotReader;

        /// <summary>
        /// The resolver type is looked up once, and its TryGetResolutionInfo overloads are cached.
        /// There are two shapes: four parameters with an out result, and three parameters that
        /// return the info.
        /// </summary>
        static void Probe()
        {
            if (_probed) return;
            // _probed is set before the try block, so a failed or partial probe is never repeated;
            // later calls use whatever was cached.
            _probed = true;
            try
            {
                Type t = null;
                // Type.GetType resolves an assembly-qualified name. If it fails, each loaded
                // assembly is searched by the bare type name before the code checks whether t is
                // set.
                foreach (var n in new[] { "Sideloader.AutoResolver.UniversalAutoResolver, Sideloader",
                                          "Sideloader.UniversalAutoResolver, Sideloader" })
                {
                    t = Type.GetType(n);
                    if (t != null) break;
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        t = a.GetType(n.Split(',')[0]);
                        if (t != null) break;
                    }
                    if (t != null) break;
                }
                if (t == null) return;
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (m.Name != "TryGetResolutionInfo") continue;
                    var ps = m.GetParameters();
                    // Overloads are matched by parameter count and parameter types; if both shapes
                    // exist, ResolveId prefers the out form.
                    if (ps.Length == 4 && ps[0].ParameterType == typeof(int)
                        && ps[2].ParameterType == typeof(string) && ps[3].IsOut)
                        _tryGetOut = m;
                    else if (ps.Length == 3 && ps[0].ParameterType == typeof(int)
                        && ps[1].ParameterType == typeof(AIChara.ChaListDefine.CategoryNo)
                        && ps[2].ParameterType == typeof(string))
                        _tryGetRet = m;
                }
                Plugin.Log("[SlotCmd] UAR 探测: " + (t != null
                    ? "找到 " + t.FullName + "（out式=" + (_tryGetOut != null) + " 返回式=" + (_tryGetRet != null) + "）"
                    : "未找到 Sideloader UAR（重编号翻译不可用，检查 Sideloader 是否加载）"));
            }
            catch (Exception ex) { Plugin.LogWarn("[SlotCmd] UAR 探测异常: " + ex.Message); }
        }

        /// <summary>
        /// The cardId is returned unchanged when there is no guid, no resolver, no match, no
        /// readable LocalSlot, an exception, or a LocalSlot of zero or less. Example: cardId 5 with
        /// LocalSlot 123 returns 123, while LocalSlot 0 returns 5 and logs a warning.
        /// </summary>
        public static int ResolveId(int cat, int cardId, string guid)
        {
            if (string.IsNullOrEmpty(guid) || cardId <= 0) return cardId;
            Probe();
            try
            {
                object info = null;
                if (_tryGetOut != null)
                {
                    // Slot 3 is the out parameter; Invoke writes its value back into the args
                    // array, so it is read from args[3] afterwards.
                    var args = new object[] { cardId, (AIChara.ChaListDefine.CategoryNo)cat, guid, null };
                    if (!(bool)_tryGetOut.Invoke(null, args)) return cardId;
                    info = args[3];
                }
                else if (_tryGetRet != null)
                    info = _tryGetRet.Invoke(null, new object[] { cardId, (AIChara.ChaListDefine.CategoryNo)cat, guid });
                if (info == null) return cardId;
                // The reader is built from the first info object's type and reused for later
                // calls. It prefers a public LocalSlot property and falls back to a field of that
                // name.
                if (_localSlotReader == null)
                {
                    var pi = info.GetType().GetProperty("LocalSlot", BindingFlags.Public | BindingFlags.Instance);
                    var fi = info.GetType().GetField("LocalSlot", BindingFlags.Public | BindingFlags.Instance);
                    _localSlotReader = pi != null ? (Func<object, object>)(o => pi.GetValue(o, null))
                                                  : (fi != null ? (Func<object, object>)(o => fi.GetValue(o))
                                                                : (Func<object, object>)null);
                    if (_localSlotReader == null) return cardId;
                }
                // Convert.ToInt32 accepts any numeric LocalSlot type; a non-numeric value throws
                // and the catch returns cardId.
                int ls = Convert.ToInt32(_localSlotReader(info));
                if (ls > 0 && ls != cardId)
                    Plugin.Log("[SlotCmd] UAR 翻译: 类别" + cat + " 原始id=" + cardId + " → 本地id=" + ls + "（guid=" + guid + "）");
                else if (ls <= 0)
                    Plugin.LogWarn("[SlotCmd] UAR 查无此登记: 类别" + cat + " id=" + cardId + " guid=" + guid + "（该 mod 未安装或未被重编号）");
                return ls > 0 ? ls : cardId;
            }
            catch { return cardId; }
        }
    }

    /// <summary>
    /// Thread-safe byte cache keyed by category and id, with data supplied on a miss by the
    /// caller's loader.
    /// </summary>
    class ThumbnailCache
    {
        readonly ConcurrentDictionary<string, byte[]> _cache = new ConcurrentDictionary<string, byte[]>();

        public byte[] Get(AIChara.ChaListDefine.CategoryNo cat, int id, Func<byte[]> loader)
        {
            // The enum is formatted with its default ToString, so the key looks like "Name:id", or
            // uses the number for an undefined category value.
            string key = cat + ":" + id;
            byte[] cached;
            if (_cache.TryGetValue(key, out cached)) return cached;
            byte[] result = loader();
            // A null result is not stored, so a failed load runs the loader again on the next
            // request.
            if (result != null) _cache[key] = result;
            return result;
        }
    }
}

/// <summary>
/// 32-bit FNV-1a hash over a string's UTF-16 code units.
/// </summary>
sealed class Fnv1aHasher
{
    /// <summary>
    /// A null string returns 0, and an empty string returns the offset basis 2166136261. Example:
    /// "a" gives (97 xor 0x811C9DC5) times 16777619, truncated to 32 bits, which is 0xE40C292C.
    /// </summary>
    internal static uint ComputeStringHash(string s)
    {
        uint num = 0U;
        if (s != null)
        {
            num = 2166136261U;
            int i = 0;
            while (i < s.Length)
            {
                // Each char is XORed in whole as a 16-bit value, not split into bytes. For
                // non-ASCII text the result therefore differs from a byte-wise hash of the UTF-8
                // encoding.
                num = ((uint)s[i] ^ num) * 16777619U;
                i++;
            }
        }
        return num;
    }
}
