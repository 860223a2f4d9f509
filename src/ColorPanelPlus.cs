/*
 * Extends the character editor's colour picker panel through three Harmony postfixes that Init
 * installs: one records which clothing slot and colour index a colour set was initialised for, one
 * runs each time the picker is set up, and one runs when it closes. On setup, the static state
 * (controller, callback, slot, index) is refreshed, and the picker's colour callback is wrapped so
 * each picked colour is recorded with a timestamp. The panel layout is reshaped if that has not
 * succeeded yet, and an info strip and label are rebuilt. A child MonoBehaviour waits for layout
 * to settle, positions those rows in world space, and every 0.15 s shows hex readouts of the
 * clothing texture average and the picked colour. Public helpers read or push the picked colour
 * and set a clothing colour, optionally solving for the setting that produces a target colour over
 * the texture's average.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using AIChara;
using CharaCustom;
using HS2_ZALNEZOSlotCommandServer;

/// <summary>
/// All state is static, so one picker panel is tracked at a time; each Setup overwrites the
/// controller, callback and slot fields left by the previous one.
/// </summary>
public static class ColorPanelPlus
{
    /// <summary>
    /// Setting that decides whether the added toggles and the moved picker buttons are active; it
    /// is read at layout time and whenever it changes.
    /// </summary>
    private static ConfigEntry<bool> configColorPanelExtend;

    //是否应用过基础修改（尝试改造）
    private static bool _applied = false;

    public static void Init(ConfigEntry<bool> cfg)
    {
        // The setting must be stored before any patch can run, because ApplyBaseModifications
        // reads its value.
        configColorPanelExtend = cfg;
        // 变更设置时立即同步行显示状态
        configColorPanelExtend.SettingChanged += (s, e) => { SetObjectState(configColorPanelExtend.Value); };

        //安装补丁
        var harmony = new Harmony("com.zalnezo.colorpanelplus");
        // Each nested patch class is applied separately; the Harmony id groups the three patches
        // under one owner.
        harmony.PatchAll(typeof(TrackPatch));
        harmony.PatchAll(typeof(SetupPatch));
        harmony.PatchAll(typeof(ClosePatch));

        Plugin.Log("[ColorPanelPlus] 已并入 ACGManageraCommand（v2.9.4 移植底+扩展UI+反算修复）");
    }

    /// <summary>销毁扩展行（面板关闭或重建前调用）</summary>
    private static void DestroyRows()
    {
        // Unity's Destroy takes effect at the end of the frame, so the references are cleared
        // below to make later null checks fail at once; destroying the updater holder also stops
        // its PlaceRows coroutine and Update loop.
        if (_rowInfo != null) UnityEngine.Object.Destroy(_rowInfo);
        if (_labTxtGo != null) UnityEngine.Object.Destroy(_labTxtGo);
        if (CppUpdater._holder != null) UnityEngine.Object.Destroy(CppUpdater._holder);
        _rowInfo = null;
        _labTxtGo = null;
        _labTex = null;
        _hexTex = null;
        _hexHsv = null;
        _hexRgb = null;
        CppUpdater._inst = null;
        CppUpdater._holder = null;
    }

    // ---------- 基础 UI 修改 ----------

    //要修改UI的对象
    private static readonly List<Transform> sliderTransforms = new List<Transform>();
    /// <summary>
    /// The first four SliderAll children's third child, plus the colour-mode row; SetObjectState
    /// toggles all of them.
    /// </summary>
    private static readonly List<GameObject> sliderToggleObjects = new List<GameObject>();
    /// <summary>
    /// Picker children 4 through 9, moved left and joined to the picker's ToggleGroup.
    /// </summary>
    private static readonly List<GameObject> targetObjects = new List<GameObject>();
    /// <summary>
    /// Child 1 of menuSlider; being null after a panel rebuild makes the Setup postfix run the base
    /// changes again.
    /// </summary>
    private static GameObject sliderMode;

    //Toggle对象
    private static Toggle _toggleHSV;
    /// <summary>
    /// Cached so the listener is added only once; after the panel is destroyed, Unity's null
    /// comparison treats the cached Toggle as null and a new listener is attached.
    /// </summary>
    private static Toggle _toggleRGB;

    //当前色块坐标（-1 表示未定位）
    public static int CurSlot = -1;
    /// <summary>
    /// Slot and colour index of the active colour set. Both are -1 when the set cannot be matched,
    /// and Update then shows no texture colour.
    /// </summary>
    public static int CurCi = -1;

    //当前色块数据
    private static CustomClothesColorSet _curSet;
    /// <summary>
    /// The picker controller from the latest Setup call; PushPickedColor does nothing while this is
    /// null.
    /// </summary>
    private static CustomColorCtrl _ctrl;
    private static Action<Color> _onChange;
    /// <summary>
    /// Colour passed to Setup, used by Update as the base colour when no slot is known.
    /// </summary>
    private static Color? _lastColor;

    /// <summary>
    /// Rearranges the stock panel. Lookups go by object name, so a missing object returns early and
    /// leaves _applied false, and the next Setup tries again.
    /// </summary>
    private static void ApplyBaseModifications()
    {
        try
        {
            var sliderAllObj = GameObject.Find("SliderAll");
            var menuSliderObj = GameObject.Find("menuSlider");
            var pickerObj = GameObject.Find("ColorPanel/menuPicker");
            // 面板物体未就绪则跳过本次，下次 Setup 再试
            if (sliderAllObj == null || menuSliderObj == null || pickerObj == null)
            {
                Plugin.Log("[CPP] 面板物体未就绪，下次 Setup 重试");
                return;
            }

            // Lists are cleared before refilling so a retry never holds stale or duplicated
            // objects.
            sliderTransforms.Clear();
            sliderToggleObjects.Clear();
            targetObjects.Clear();
            _shiftApplied = false;

            // Assumes SliderAll has at least four children; fewer throw out of range, and the
            // catch below logs the error.
            for (int i = 0; i < 4; i++)
                sliderTransforms.Add(sliderAllObj.transform.GetChild(i));

            // 数字框（颜色识别用）
            _numBoxes = new GameObject[3];
            // Child 2 of each of the first three sliders is taken as its number box;
            // TryGetPickedColor and PushPickedColor read and write these in place of the slider
            // values.
            for (int i = 0; i < 3 && i < sliderAllObj.transform.childCount; i++)
                _numBoxes[i] = sliderAllObj.transform.GetChild(i).GetChild(2).gameObject;

            //修改Slider
            foreach (Transform item in sliderTransforms)
            {
                // Each slider's left edge moves 20 units left to make room for the toggle child,
                // which is then shrunk by 5 units on its right.
                item.GetComponent<RectTransform>().offsetMin = new Vector2(item.GetComponent<RectTransform>().offsetMin.x - 20, item.GetComponent<RectTransform>().offsetMin.y);
                sliderToggleObjects.Add(item.GetChild(2).gameObject);
            }

            //修改Toggle
            foreach (GameObject item in sliderToggleObjects)
            {
                item.GetComponent<RectTransform>().offsetMax = new Vector2(item.GetComponent<RectTransform>().offsetMax.x - 5, item.GetComponent<RectTransform>().offsetMax.y);
            }

            // The colour-mode row is added to the toggled list so the setting also hides or shows
            // it.
            sliderMode = menuSliderObj.transform.GetChild(1).gameObject;
            sliderToggleObjects.Add(sliderMode);


            //修改吸色器的色盘按Toggle
            for (int i = 4; i <= 9; i++)
                targetObjects.Add(pickerObj.transform.GetChild(i).gameObject);

            foreach (GameObject item in targetObjects)
            {
                item.GetComponent<Toggle>().group = pickerObj.GetComponent<ToggleGroup>();
                item.GetComponent<RectTransform>().offsetMin = new Vector2(item.GetComponent<RectTransform>().offsetMin.x - 260, item.GetComponent<RectTransform>().offsetMin.y);
                item.GetComponent<RectTransform>().offsetMax = new Vector2(item.GetComponent<RectTransform>().offsetMax.x - 260, item.GetComponent<RectTransform>().offsetMax.y);
            }

            //修改显示切换模式
            RectTransform sliderAllRt = sliderAllObj.GetComponent<RectTransform>();
            RectTransform sliderModeRt = sliderMode.GetComponent<RectTransform>();

            // The mode row's top is set 140 units below SliderAll's top. Unless that lands at
            // exactly -160, both of its first two children drop their bottom edge by one unit.
            sliderModeRt.offsetMax = new Vector2(sliderModeRt.offsetMax.x, sliderAllRt.offsetMax.y - 140);
            if (sliderModeRt.offsetMax.y != -160)
            {
                RectTransform modeChild0Rt = sliderMode.transform.GetChild(0).GetComponent<RectTransform>();
                RectTransform modeChild1Rt = sliderMode.transform.GetChild(1).GetComponent<RectTransform>();

                modeChild0Rt.offsetMin = new Vector2(modeChild0Rt.offsetMin.x, modeChild0Rt.offsetMin.y - 1);
                modeChild1Rt.offsetMin = new Vector2(modeChild1Rt.offsetMin.x, modeChild1Rt.offsetMin.y - 1);
            }

            //根据设置更新状态
            SetObjectState(configColorPanelExtend.Value);

            //注册 HSV/RGB 切换监听
            if (_toggleHSV == null)
            {
                _toggleHSV = sliderMode.transform.GetChild(1).GetChild(0).GetComponent<Toggle>();
                _toggleHSV.onValueChanged.AddListener(ToggleHSVValueChanged);
            }

            if (_toggleRGB == null)
            {
                _toggleRGB = sliderMode.transform.GetChild(1).GetChild(1).GetComponent<Toggle>();
                _toggleRGB.onValueChanged.AddListener(ToggleRGBValueChanged);
            }

            // Set only after every step above has succeeded, since an exception jumps to the catch
            // and leaves it false.
            _applied = true; // 标记已应用基础修改
            Plugin.Log("[CPP] ColorPanelX 功能移植完成（基础改造）");
        }
        catch (Exception e)
        {
            Plugin.Log("[CPP] 基础改造失败: " + e.Message);
        }
    }

    /// <summary>
    /// Skips destroyed entries, so a setting change after the panel is gone does nothing for those
    /// objects.
    /// </summary>
    private static void SetObjectState(bool iState)
    {
        foreach (GameObject item in sliderToggleObjects)
            if (item != null) item.SetActive(iState);
        foreach (GameObject item in targetObjects)
            if (item != null) item.SetActive(iState);
    }

    /// <summary>
    /// Toggles fire for both the one turning off and the one turning on; only the one turning on
    /// renames, so each switch renames once.
    /// </summary>
    private static void ToggleHSVValueChanged(bool isToggle)
    {
        if (!isToggle) return;
        RenameSliders(true);
    }

    private static void ToggleRGBValueChanged(bool isToggle)
    {
        if (!isToggle) return;
        RenameSliders(false);
    }

    /// <summary>
    /// Sets the three slider captions to hue/saturation/value or red/green/blue labels. Missing
    /// captions leave the labels unchanged, and errors are swallowed.
    /// </summary>
    private static void RenameSliders(bool hsv)
    {
        try
        {
            var s1 = GameObject.Find("menuSlider/SliderAll/Slider01/textColorItem");
            var s2 = GameObject.Find("menuSlider/SliderAll/Slider02/textColorItem");
            var s3 = GameObject.Find("menuSlider/SliderAll/Slider03/textColorItem");
            if (s1 == null || s2 == null || s3 == null) return;
            string[] names = hsv ? new[] { "色相", "彩度", "明度" } : new[] { "赤", "緑", "青" };
            s1.GetComponent<Text>().text = names[0];
            s2.GetComponent<Text>().text = names[1];
            s3.GetComponent<Text>().text = names[2];
        }
        catch { }
    }

    // ---------- 取色器颜色读取 ----------

    //最近一次取色器产出颜色
    private static Color _lastPickedColor;
    /// <summary>
    /// True once any colour has been recorded; until then the readers below report no colour.
    /// </summary>
    private static bool _hasPicked;
    /// <summary>
    /// Starts far in the past so the 1.5 s window is closed before the first recorded pick.
    /// </summary>
    private static float _lastPickedTime = -100f;
    private static GameObject[] _numBoxes; //原数字框 0/1/2 = Slider01/02/03 的数字框 GameObject（颜色识别用）
    /// <summary>
    /// Fallback mode flag used when the HSV toggle is not available.
    /// </summary>
    private static bool _pickerIsHsv = true;

    /// <summary>
    /// Shows or hides both added rows, for example when Setup runs or the picker closes.
    /// </summary>
    private static void SetRowsVisible(bool show)
    {
        if (_rowInfo != null) _rowInfo.SetActive(show);
        if (_labTex != null) _labTxtGo.SetActive(show);
    }

    /// <summary>
    /// Inverts a blend of setting s with base channel b. For T at most 0.5 it solves T = 2·b·s,
    /// otherwise T = 1 − 2(1−b)(1−s), choosing the branch by T. Example: T = 0.3 and b = 0.6 give
    /// 0.3/1.2 = 0.25; T = 0.8 and b = 0.4 give 1 − 0.2/1.2 ≈ 0.833. Clamping b to 0.02–0.98 keeps
    /// both divisors nonzero, and results outside 0–1 are left for the caller to clamp.
    /// </summary>
    internal static float InverseBlendChannel(float T, float baseCh)
    {
        baseCh = Mathf.Clamp(baseCh, 0.02f, 0.98f);
        return T <= 0.5f ? T / (2 * baseCh) : 1f - (1f - T) / (2 * (1 - baseCh));
    }

    //当前取色器颜色：1.5 秒内有记录则用记录值，否则读数字框
    public static bool TryGetPickedColor(out Color c)
    {
        //优先读最近记录的颜色
        if (Time.time - _lastPickedTime < 1.5f) { c = _lastPickedColor; return _hasPicked; }

        //回退：读数字框
        bool hsv = _toggleHSV != null ? _toggleHSV.isOn : _pickerIsHsv;
        // Within the window the recorded colour wins; otherwise the three number boxes are parsed
        // with invariant culture, so "0.5" parses while "0,5" counts as invalid.
        if (_numBoxes != null)
        {
            var v = new float[3];
            int n = 0;
            for (int i = 0; i < 3; i++)
            {
                var go = _numBoxes[i];
                if (go == null) continue;
                var field = go.GetComponent<InputField>();
                if (field != null && float.TryParse(field.text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x))
                {
                    v[i] = x; n++;
                }
            }
            //三个数字框都为数值才算有效
            if (n == 3)
            {
                // HSV boxes are read as hue 0–360 and saturation/value 0–100, RGB boxes as 0–255.
                // Example: 210, 50, 80 becomes HSVToRGB(0.583, 0.5, 0.8); RGB 255, 51, 0 becomes
                // (1, 0.2, 0). Hue wraps, so 360 reads as 0.
                c = hsv
                    ? UnityEngine.Color.HSVToRGB((v[0] % 360f) / 360f, Mathf.Clamp01(v[1] / 100f), Mathf.Clamp01(v[2] / 100f))
                    : new UnityEngine.Color(Mathf.Clamp01(v[0] / 255f), Mathf.Clamp01(v[1] / 255f), Mathf.Clamp01(v[2] / 255f));
                return true;
            }
        }

        // Reached when fewer than three boxes hold numbers; the last recorded colour is returned
        // even if it is older than 1.5 s.
        c = _lastPickedColor;
        return _hasPicked;
    }

    // ---------- 贴图颜色信息带 ----------

    //信息带三格：贴图 / HSV / RGB 十六进制(#RRGGBB)
    private static GameObject _rowInfo;
    /// <summary>
    /// Cells of the info strip, plus the label; DestroyRows clears them, so Update and PlaceRows
    /// check them for null first.
    /// </summary>
    private static Text _labTex;
    private static Text _hexTex;
    private static Text _hexHsv;
    private static Text _hexRgb;
    /// <summary>
    /// Reset by ApplyBaseModifications and set once PlaceRows has moved the colour-mode row. A
    /// later opening then measures the row where it stands and does not move it again.
    /// </summary>
    private static bool _shiftApplied;      // 颜色模式行是否已让位
    private static GameObject _labTxtGo;    // 贴图颜色标签（固定文本框）
    /// <summary>
    /// Last message sent through LogOnce, which suppresses repeats of the same text.
    /// </summary>
    private static string _lastPickerErr;

    /// <summary>
    /// Cached callback field of CustomColorCtrl, looked up again whenever the controller changes.
    /// </summary>
    private static FieldInfo _pushField;
    private static CustomColorCtrl _pushFieldOwner;

    /// <summary>
    /// Field found by the latest Priv call; it is shared state and is overwritten on each lookup.
    /// </summary>
    private static FieldInfo _fi;
    /// <summary>
    /// Single-entry cache of SampleTexAvg, keyed by texture and frame number.
    /// </summary>
    private static Texture _avgTex;
    private static Color _avg;
    private static int _avgFrame = -1;

    /// <summary>向取色器回调推送颜色。成功 true；失败返回 false。</summary>
    public static bool PushPickedColor(Color c)
    {
        // The controller is copied once so the whole push works on the same instance even if a
        // Setup replaces _ctrl meanwhile.
        var ctrl = _ctrl;
        if (ctrl == null) return false;
        //1) 优先直接调用取色器回调
        try
        {
            // Picks the first field of type Action<Color> declared on CustomColorCtrl. After
            // SetupPatch has run, that field holds the recording wrapper, so calling it also
            // records the colour before the original callback runs.
            if (_pushField == null || _pushFieldOwner != ctrl)
            {
                _pushField = null;
                foreach (var f in typeof(CustomColorCtrl).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (f.FieldType == typeof(Action<Color>)) { _pushField = f; break; }
                _pushFieldOwner = ctrl;
            }
            var cb = _pushField != null ? _pushField.GetValue(ctrl) as Action<Color> : null;
            if (cb != null)
            {
                //先记录真值，再调用回调
                _lastPickedColor = c; _hasPicked = true; _lastPickedTime = Time.time;
                // The recorded colour is set before the callback so readers see the pushed value
                // even if the callback throws.
                cb(c);
                return true;
            }
            LogOnce("推送失败：取色器回调字段为空");
        }
        catch (Exception ex) { LogOnce("推送异常: " + ex.Message); }

        //2) 回退：写入 HSV/RGB 数字框
        try
        {
            // Fallback path: converts the colour into the three boxes in the current mode.
            // Example: pure red gives 0, 100, 100 in HSV or 255, 0, 0 in RGB. It records the
            // colour but not the time, so TryGetPickedColor reparses the boxes after the window
            // closes.
            bool hsv = _toggleHSV != null ? _toggleHSV.isOn : _pickerIsHsv;
            if (_numBoxes != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    var field = _numBoxes[i] != null ? _numBoxes[i].GetComponent<InputField>() : null;
                    if (field == null) continue;
                    if (hsv)
                    {
                        Color.RGBToHSV(c, out float ch, out float cs, out float cv);
                        switch (i)
                        {
                            case 0: field.text = Mathf.RoundToInt(ch * 360f).ToString(); break;
                            case 1: field.text = Mathf.RoundToInt(cs * 100f).ToString(); break;
                            default: field.text = Mathf.RoundToInt(cv * 100f).ToString(); break;
                        }
                    }
                    else
                    {
                        float val = i == 0 ? c.r : (i == 1 ? c.g : c.b);
                        field.text = Mathf.RoundToInt(val * 255f).ToString();
                    }
                }
                _lastPickedColor = c; _hasPicked = true;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Character being edited, found through the scene's CustomBase; null outside the editor.
    /// </summary>
    private static AIChara.ChaControl CurrentCha()
    {
        var b = UnityEngine.Object.FindObjectOfType<CharaCustom.CustomBase>();
        return b != null ? b.chaCtrl : null;
    }

    /// <summary>
    /// Full hierarchy path like "Root/Panel/Row", used only in log messages.
    /// </summary>
    private static string PathOf(Transform t)
    {
        string p = t.name;
        while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }

    /// <summary>
    /// Reads a private instance field by name on the object's runtime type. A missing field or a
    /// null object gives null rather than an exception.
    /// </summary>
    private static object Priv(object obj, string name)
    {
        if (obj == null) return null;
        _fi = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        return _fi != null ? _fi.GetValue(obj) : null;
    }

    /// <summary>
    /// Reads the main texture of set 0 for the slot. Any failure, such as a null character or an
    /// index out of range, returns null, and SampleTexAvg then yields white.
    /// </summary>
    public static Texture BaseTexOf(ChaControl cha, int slot)
    {
        try
        {
            var cc = cha.ctCreateClothes[slot, 0];
            var t = Priv(cc, "texMain") as Texture;
            if (t != null) return t;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Runs InverseBlendChannel on each channel, clamps to 0–1 and keeps the target alpha. Example:
    /// target red 0.2 over base 0.05 computes 0.2/0.1 = 2, which is cut to 1, and the log records
    /// both the raw and the clamped values.
    /// </summary>
    private static Color DivideToSetting(Color target, Color baseAvg)
    {
        float rr = InverseBlendChannel(target.r, baseAvg.r), rg = InverseBlendChannel(target.g, baseAvg.g), rb = InverseBlendChannel(target.b, baseAvg.b);
        var clamped = new Color(Mathf.Clamp01(rr), Mathf.Clamp01(rg), Mathf.Clamp01(rb), target.a);
        if (Mathf.Abs(clamped.r - rr) > 0.001f || Mathf.Abs(clamped.g - rg) > 0.001f || Mathf.Abs(clamped.b - rb) > 0.001f)
            Plugin.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[CPP] 反算越界被截断: 目标{0} 底色{1} → ({2:0.00},{3:0.00},{4:0.00}) → {5}（底色图可能取错，或目标超出可表示范围）",
                ToHex(target), ToHex(baseAvg), rr, rg, rb, ToHex(clamped)));
        return clamped;
    }

    /// <summary>
    /// Missing material or texture averages to white, the neutral base for the inverse blend.
    /// </summary>
    public static Color SampleTexAvg(Material m)
    {
        if (m == null) return Color.white;
        var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        return SampleTexAvg(tex);
    }

    /// <summary>
    /// Repeated calls for the same texture within one frame reuse the last result instead of
    /// reading back the GPU again.
    /// </summary>
    public static Color SampleTexAvg(Texture t)
    {
        if (t == null) return Color.white;
        int f = Time.frameCount;
        if (_avgTex == t && _avgFrame == f) return _avg;
        var c = AvgFull(t);
        _avgTex = t; _avg = c; _avgFrame = f;
        return c;
    }

    /// <summary>
    /// Downsamples with Blit to at most 128 on each side, aspect not kept (1024×512 becomes
    /// 128×128), reads the pixels back and returns their unweighted mean with alpha 1. The previous
    /// active render target is restored and the temporary target is released even on error.
    /// </summary>
    private static Color AvgFull(Texture t)
    {
        int w = Mathf.Min(t.width, 128), h = Mathf.Min(t.height, 128);
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        var pre = RenderTexture.active;
        try
        {
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            var px = tex.GetPixels();
            UnityEngine.Object.Destroy(tex);
            if (px == null || px.Length == 0) return Color.white;
            float r = 0, g = 0, bl = 0;
            foreach (var q in px) { r += q.r; g += q.g; bl += q.b; }
            int n = px.Length;
            return new Color(r / n, g / n, bl / n);
        }
        catch { return Color.white; }
        finally { RenderTexture.active = pre; RenderTexture.ReleaseTemporary(rt); }
    }

    /// <summary>
    /// Returns the first renderer material in the three normal renderer groups, in order, that
    /// exposes _MainTex, or null when none does or an error occurs.
    /// </summary>
    public static Material FirstMainMaterial(ChaControl cha, int slot)
    {
        try
        {
            var cmp = cha.cmpClothes[slot];
            if (cmp == null) return null;
            var rendsets = new[] { cmp.rendNormal01, cmp.rendNormal02, cmp.rendNormal03 };
            foreach (var rs in rendsets)
            {
                if (rs == null) continue;
                foreach (var r in rs)
                    if (r != null && r.material != null && r.material.HasProperty("_MainTex")) return r.material;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Keyed by character instance id, slot and clothing part id, for example "12345:2:57". The
    /// entry is never evicted, so a texture change under the same key keeps the old average.
    /// </summary>
    private static readonly Dictionary<string, Color> _baseBySlot = new Dictionary<string, Color>();
    /// <summary>
    /// Last "slot:set" pair logged, so the sampling log line appears only when it changes.
    /// </summary>
    private static string _baseLogSlot = null;
    /// <summary>
    /// Samples the main textures of all three sets for the slot and keeps the darkest average by
    /// luma 0.3R + 0.59G + 0.11B. Example: averages of luma 0.8, 0.4 and 0.6 keep set 1. When no
    /// set has a texture, it falls back to BaseTexOf, which gives white.
    /// </summary>
    public static Color BaseTexSmart(ChaControl cha, int slot)
    {
        // The result is cached per character, slot and item for the process lifetime, so a new
        // item in the slot or another character is sampled afresh.
        string baseKey = cha.GetInstanceID() + ":" + slot + ":" + cha.nowCoordinate.clothes.parts[slot].id;
        if (_baseBySlot.TryGetValue(baseKey, out var cached)) return cached;
        Color best = Color.white; int bestIdx = -1;
        for (int set = 0; set < 3; set++)
        {
            try
            {
                var cc = cha.ctCreateClothes[slot, set];
                var t = Priv(cc, "texMain") as Texture;
                if (t == null) continue;
                var c = SampleTexAvg(t);
                float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                if (bestIdx < 0 || lum < (best.r * 0.3f + best.g * 0.59f + best.b * 0.11f))
                {
                    best = c; bestIdx = set;
                }
            }
            catch { }
        }
        if (bestIdx < 0)
            best = SampleTexAvg(BaseTexOf(cha, slot));
        _baseBySlot[baseKey] = best;
        string key = slot + ":" + bestIdx;
        if (key != _baseLogSlot)
        {
            _baseLogSlot = key;
            Plugin.Log("[CPP] 底色采样：槽" + slot + " 组" + bestIdx + " 平均" + ToHex(best));
        }
        return best;
    }

    /// <summary>H 系 SetInfo 核心（返回最终实际应用色）：可选反算</summary>
    public static Color ApiSetColor(ChaControl cha, int slot, int ci, Color target, bool reverse)
    {
        // Writes into the live colour entry of the current coordinate. The existing alpha is
        // always kept, and the stored value is returned so callers see what was actually applied
        // after any clamping.
        var ci0 = cha.nowCoordinate.clothes.parts[slot].colorInfo[ci];
        Color setValue;
        if (reverse)
            setValue = DivideToSetting(new Color(target.r, target.g, target.b, ci0.baseColor.a), BaseTexSmart(cha, slot));
        else
            setValue = new Color(target.r, target.g, target.b, ci0.baseColor.a);
        ci0.baseColor = setValue;
        // Rebuilds the clothing in the slot so the new base colour appears.
        cha.ChangeCustomClothes(slot, true, false, false, false);
        return setValue;
    }

    /// <summary>
    /// Channels are clamped first, so out-of-range values still give two hex digits. Example: (1,
    /// 0.25, 0) becomes #FF4000.
    /// </summary>
    public static string ToHex(Color c)
    {
        int r = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255),
            g = Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255),
            b = Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255);
        return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
    }

    /// <summary>
    /// Accepts "#FF4000" or "FF4000" with surrounding spaces; anything but six hex digits returns
    /// false with c left white.
    /// </summary>
    public static bool TryParseHex(string s, out Color c)
    {
        c = Color.white;
        if (string.IsNullOrEmpty(s)) return false;
        s = s.Trim().TrimStart('#');
        if (s.Length != 6) return false;
        try
        {
            c = new Color(
                byte.Parse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber) / 255f,
                byte.Parse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber) / 255f,
                byte.Parse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber) / 255f);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Drops a message identical to the previous one, so a failure that recurs on every push is
    /// logged only once in a row.
    /// </summary>
    private static void LogOnce(string msg)
    {
        if (msg == _lastPickerErr) return;
        _lastPickerErr = msg;
        Plugin.Log("[CPP] " + msg);
    }

    //查找颜色模式行
    private static Transform FindColorMode(Transform menuSlider)
    {
        // 含 Toggle 的行即颜色模式行（兼容名称变更/不同布局）
        for (int i = 0; i < menuSlider.childCount; i++)
        {
            // Returns the first child, in sibling order, that has a Toggle anywhere beneath it, or
            // null when none does.
            var ch = menuSlider.GetChild(i);
            if (ch.GetComponentInChildren<Toggle>() != null) return ch;
        }
        return null;
    }

    //扩展行：重建信息带与标签，坐标延后落定
    private static void BuildExtension()
    {
        // Runs on every Setup: the old rows are destroyed first so repeated openings never stack
        // copies.
        try
        {
            DestroyRows();
            var sliderAll = GameObject.Find("SliderAll");
            if (sliderAll == null)
            {
                Plugin.Log("[CPP] 扩展失败：无 SliderAll（下次 Setup 重试）");
                return;
            }
            Transform parent = sliderAll.transform.parent;
            Transform colorMode = FindColorMode(parent);
            var sliderAllRt = sliderAll.transform as RectTransform;

            // The rows are created at the default position and moved only after the coroutine
            // below has waited for layout.
            BuildInfoStrip(parent);
            BuildTexLabel(parent);

            // 更新器：延后一帧计算坐标（SliderAll 位置已稳定）
            var holder = new GameObject("CPP_Updater");
            holder.transform.SetParent(parent, false);
            CppUpdater._holder = holder;
            CppUpdater._inst = holder.AddComponent<CppUpdater>();
            CppUpdater._inst.StartCoroutine(CppUpdater._inst.PlaceRows(sliderAllRt, colorMode as RectTransform));
            Plugin.Log("[CPP] 扩展行已重建于 " + PathOf(parent) + " | ColorMode=" + (colorMode != null ? PathOf(colorMode) : "无"));
        }
        catch (Exception ex)
        {
            Plugin.Log("[CPP] 扩展注入失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates an empty 320×22 row. ignoreLayout stops a layout group on the parent from
    /// positioning it, because PlaceRowWorld sets its rect directly.
    /// </summary>
    private static GameObject NewRow(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        go.transform.SetParent(parent, false);
        var hl = go.GetComponent<HorizontalLayoutGroup>();
        hl.spacing = 4;
        hl.childAlignment = TextAnchor.MiddleCenter;
        hl.childControlWidth = false; hl.childControlHeight = false;
        hl.childForceExpandWidth = false; hl.childForceExpandHeight = false;
        var le = go.AddComponent<LayoutElement>();
        le.ignoreLayout = true; //脱离布局
        var rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(320f, 22f);
        return go;
    }

    /// <summary>
    /// Adds a child of type T sized w×20; the row's layout settings decide whether that width
    /// holds.
    /// </summary>
    private static T AddCell<T>(GameObject row, string name, float w) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.AddComponent(typeof(T));
        go.transform.SetParent(row.transform, false);
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(w, 20f);
        return go.GetComponent<T>();
    }

    /// <summary>
    /// Style source for the added text: the first slider caption if present, otherwise the first
    /// Text that FindObjectsOfType returns, or null when there is none.
    /// </summary>
    private static Text LabelTpl()
    {
        // 优先「色相」标签，回退任意 Text 模板
        var hueLbl = GameObject.Find("menuSlider/SliderAll/Slider01/textColorItem");
        if (hueLbl != null)
        {
            var t = hueLbl.GetComponent<Text>();
            if (t != null) return t;
        }
        var anyText = UnityEngine.Object.FindObjectsOfType<Text>();
        for (int i = 0; i < anyText.Length; i++) return anyText[i]; // 取首个
        return null;
    }

    /// <summary>
    /// Without a template, falls back to the built-in Arial font.
    /// </summary>
    private static Font FontOf(Text tpl) => tpl != null ? tpl.font : Resources.GetBuiltinResource<Font>("Arial.ttf");

    /// <summary>
    /// Copies the template's font, size and colour. A template colour with luma below 0.35, for
    /// example (0.2, 0.2, 0.2), is replaced by light grey so the text stays readable.
    /// </summary>
    private static void StyleText(Text tx, Text tpl)
    {
        tx.font = FontOf(tpl);
        tx.fontSize = tpl != null ? tpl.fontSize : 14;
        var c = tpl != null ? tpl.color : Color.white;
        if (c.r * 0.3f + c.g * 0.59f + c.b * 0.11f < 0.35f) c = new Color(0.92f, 0.92f, 0.92f); // 深色模板兜底
        tx.color = c;
    }

    /// <summary>
    /// Three hex cells share the strip width equally because the row controls and expands child
    /// widths; their sizeDelta width of 0 leaves sizing to the layout group.
    /// </summary>
    private static void BuildInfoStrip(Transform parent)
    {
        _rowInfo = NewRow(parent, "CPP_信息带");

        var hl = _rowInfo.GetComponent<HorizontalLayoutGroup>();
        hl.childControlWidth = true; hl.childForceExpandWidth = true;

        var tplText = LabelTpl();

        _hexTex = AddCell<Text>(_rowInfo, "hexTex", 60f);
        StyleText(_hexTex, tplText);
        _hexTex.text = "#------"; _hexTex.alignment = TextAnchor.MiddleCenter;
        _hexTex.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 20f);

        _hexHsv = AddCell<Text>(_rowInfo, "hexHsv", 60f);
        StyleText(_hexHsv, tplText);
        _hexHsv.text = "#------"; _hexHsv.alignment = TextAnchor.MiddleCenter;
        _hexHsv.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 20f);

        _hexRgb = AddCell<Text>(_rowInfo, "hexRgb", 60f);
        StyleText(_hexRgb, tplText);
        _hexRgb.text = "#------"; _hexRgb.alignment = TextAnchor.MiddleCenter;
        _hexRgb.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 20f);
    }

    /// <summary>
    /// The label is positioned by PlaceLabelWorld once layout has settled.
    /// </summary>
    private static void BuildTexLabel(Transform parent)
    {
        var tplText = LabelTpl();
        var go = new GameObject("CPP_贴图颜色", typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        var le = go.AddComponent<LayoutElement>();
        le.ignoreLayout = true; //脱离布局，坐标由 PlaceRows 落定
        var tx = go.GetComponent<Text>();
        StyleText(tx, tplText);
        tx.text = "贴图颜色"; tx.alignment = TextAnchor.MiddleLeft;
        _labTex = tx; _labTxtGo = go;
    }

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is the top
    /// edge.
    /// </summary>
    private static float WorldTop(RectTransform rt)
    {
        var c = new Vector3[4]; rt.GetWorldCorners(c);
        return c[1].y; // TopLeft 世界 y
    }

    /// <summary>
    /// Converts a world-space box into the parent's local space and sets offsets from a bottom-left
    /// anchor. Min and max keep the rect valid if the parent's axes are flipped. It then moves the
    /// row last among its siblings so it draws over the stock controls.
    /// </summary>
    private static void PlaceRowWorld(GameObject row, RectTransform parentRt, float leftW, float bottomW, float rightW, float topW)
    {
        if (row == null || parentRt == null) return;
        var rt = row.GetComponent<RectTransform>();
        var bl = parentRt.InverseTransformPoint(new Vector3(leftW, bottomW, parentRt.position.z));
        var tr = parentRt.InverseTransformPoint(new Vector3(rightW, topW, parentRt.position.z));
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
        rt.pivot = new Vector2(0f, 0f);
        rt.offsetMin = new Vector2(Mathf.Min(bl.x, tr.x), Mathf.Min(bl.y, tr.y));
        rt.offsetMax = new Vector2(Mathf.Max(bl.x, tr.x), Mathf.Max(bl.y, tr.y));
        row.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Same conversion as PlaceRowWorld for the label, with the corners used as given.
    /// </summary>
    private static void PlaceLabelWorld(RectTransform parentRt, float leftW, float bottomW, float rightW, float topW)
    {
        if (_labTxtGo == null || parentRt == null) return;
        var rt = _labTxtGo.GetComponent<RectTransform>();
        var bl = parentRt.InverseTransformPoint(new Vector3(leftW, bottomW, parentRt.position.z));
        var tr = parentRt.InverseTransformPoint(new Vector3(rightW, topW, parentRt.position.z));
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
        rt.pivot = new Vector2(0f, 0f);
        rt.offsetMin = new Vector2(bl.x, bl.y);
        rt.offsetMax = new Vector2(tr.x, tr.y);
        _labTxtGo.transform.SetAsLastSibling();
    }

    public static bool PickerIsHsv => _pickerIsHsv;

    /// <summary>
    /// One wrapper per controller, so a controller set up again does not get its callback wrapped
    /// twice.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<CustomColorCtrl, Action<Color>> _recordHooks = new System.Collections.Generic.Dictionary<CustomColorCtrl, Action<Color>>();

    //记录当前色块
    [HarmonyPatch(typeof(CustomClothesColorSet), "Initialize", new Type[] { typeof(int), typeof(int) })]
    private static class TrackPatch
    {
        // Runs after each colour set's Initialize and takes its part and index arguments as the
        // current slot and colour index.
        static void Postfix(CustomClothesColorSet __instance, int _parts, int _idx)
        {
            CurSlot = _parts; CurCi = _idx;
            _curSet = __instance;
        }
    }

    [HarmonyPatch(typeof(CustomColorCtrl), "Setup")]
    private static class SetupPatch
    {
        /// <summary>
        /// Order matters: state and the callback wrapper come first, then the owning colour set is
        /// located, then the layout changes, and the rows are built last so they read the finished
        /// layout.
        /// </summary>
        static void Postfix(CustomColorCtrl __instance, CustomColorSet ccSet, Color color, Action<Color> _actUpdateColor, bool _useAlpha)
        {
            try
            {
                _ctrl = __instance; _onChange = _actUpdateColor;
                _lastColor = color;
                _lastPickedColor = color; _hasPicked = true; _lastPickedTime = Time.time;
                try
                {
                    // The original callback is captured inside the wrapper, so picks still reach
                    // the editor while being recorded with a time.
                    if (__instance != null && _actUpdateColor != null && !_recordHooks.ContainsKey(__instance))
                    {
                        FieldInfo cbf = null;
                        foreach (var f in typeof(CustomColorCtrl).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                            if (f.FieldType == typeof(Action<Color>)) { cbf = f; break; }
                        if (cbf != null)
                        {
                            var orig = (Action<Color>)cbf.GetValue(__instance);
                            Action<Color> hook = picked =>
                            {
                                _lastPickedColor = picked; _hasPicked = true; _lastPickedTime = Time.time;
                                if (orig != null) orig(picked);
                            };
                            cbf.SetValue(__instance, hook);
                            _recordHooks[__instance] = hook;
                        }
                    }
                }
                catch (Exception he) { Plugin.Log("[CPP] 真值钩子挂载失败: " + he.Message); }

                // The owning clothing colour set is the one whose private csMainColor is this
                // CustomColorSet. With no match, the slot is reset to -1 so the texture cell shows
                // no colour.
                if (ccSet != null)
                {
                    bool found = false;
                    foreach (var csObj in UnityEngine.Object.FindObjectsOfType<CustomClothesColorSet>())
                    {
                        if ((ColorPanelPlus.Priv(csObj, "csMainColor") as CustomColorSet) == ccSet)
                        {
                            CurSlot = csObj.parts; CurCi = csObj.idx; _curSet = csObj; found = true; break;
                        }
                    }
                    if (!found) { CurSlot = -1; CurCi = -1; _curSet = null; }
                }
                else { CurSlot = -1; CurCi = -1; _curSet = null; }

                // Base changes are redone only if they have not succeeded yet, or if the mode row
                // was destroyed with a previous panel.
                if (!_applied || sliderMode == null) ApplyBaseModifications();
                BuildExtension();
                SetRowsVisible(true);
            }
            catch (Exception ex) { Plugin.Log("[CPP] Setup: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(CustomColorCtrl), "Close")]
    private static class ClosePatch
    {
        /// <summary>
        /// Hides the rows first, then destroys them and the updater.
        /// </summary>
        static void Postfix()
        {
            SetRowsVisible(false);
            DestroyRows();
        }
    }

    private class CppUpdater : MonoBehaviour
    {
        /// <summary>
        /// Shared handles to the running updater and its GameObject, cleared by DestroyRows.
        /// </summary>
        internal static CppUpdater _inst;
        internal static GameObject _holder;

        /// <summary>
        /// Countdown that limits Update's refresh to once every 0.15 s.
        /// </summary>
        private float _timer;

        /// <summary>延后一帧，落定扩展行坐标（末位置稳定后再定）</summary>
        internal IEnumerator PlaceRows(RectTransform sliderAllRt, RectTransform colorModeRt)
        {
            // 延后两段，等布局组/外部组件稳定坐标（末尾覆盖）
            yield return new WaitForEndOfFrame();
            // Waits for the end of one frame and then one more frame, so layout groups and other
            // components have moved SliderAll before it is measured.
            yield return null;

            try
            {
                // The panel may close during the wait; destroyed objects compare equal to null, so
                // placement stops here.
                if (sliderAllRt == null || _rowInfo == null)
                {
                    Plugin.Log("[CPP] 布局中止：对象已销毁");
                    yield break;
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(sliderAllRt);
                var parentRt = sliderAllRt.parent as RectTransform;
                if (parentRt == null) { Plugin.Log("[CPP] 布局失败：无父容器"); yield break; }

                // Measured in world space so the new rows line up with SliderAll whatever the
                // parent's scale.
                var sa = new Vector3[4]; sliderAllRt.GetWorldCorners(sa);   // 0 BL 1 TL 2 TR 3 BR
                float saL = sa[0].x, saB = sa[0].y, saR = sa[2].x, saT = sa[2].y;
                Plugin.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[CPP] 布局实测 SliderAll L={0:0.0} B={1:0.0} R={2:0.0} T={3:0.0}", saL, saB, saR, saT));

                // Without a colour mode row its top is taken as SliderAll's bottom; a row already
                // moved on an earlier opening is measured where it stands.
                float cmL = saL, cmB = saB, cmR = saR, cmT = saB;           // 未让位时 ColorMode 与 SliderAll 同 Y
                // Without a colour-mode row, its top is taken as SliderAll's bottom; a row already
                // moved on an earlier opening is measured where it stands.
                if (colorModeRt != null && _shiftApplied)
                {
                    var cmS = new Vector3[4]; colorModeRt.GetWorldCorners(cmS);
                    cmL = cmS[0].x; cmB = cmS[0].y; cmR = cmS[2].x; cmT = cmS[2].y;
                }
                if (colorModeRt != null && !_shiftApplied)
                {
                    var cm0 = new Vector3[4]; colorModeRt.GetWorldCorners(cm0);
                    cmL = cm0[0].x; cmB = cm0[0].y; cmR = cm0[2].x; cmT = cm0[2].y;
                    // Top edge before the probe, used to measure how far one local unit moves in
                    // world space.
                    float topBefore = cm0[1].y;

                    // 试探下移 1px，测出局部单位与世界坐标的比例
                    colorModeRt.offsetMin -= new Vector2(0f, 1f);
                    colorModeRt.offsetMax -= new Vector2(0f, 1f);
                    // The rebuild applies any parent layout group, so the measured move shows
                    // whether a layout group still controls the row.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(parentRt);

                    float probe = topBefore - WorldTop(colorModeRt);
                    // A zero move means a layout group is holding the row, so it is left where it
                    // was and the strip is placed just above its top.
                    if (Mathf.Abs(probe) < 0.001f)
                    {
                        Plugin.Log("[CPP] 布局警告：ColorMode 被布局组锁定，无法让位（信息带将贴其顶边）");
                    }
                    else
                    {
                        // Local units per world unit, negative because lowering offsets lowers the
                        // world top. Example: a probe of 0.5 gives k = -2, shift = -47, and with
                        // the earlier -1 the row drops 48 local units, which is 24 world units:
                        // room for the 22-unit strip plus 2-unit gaps.
                        float k = -1f / probe;                              //微动 1px 的增益
                        float shift = 24f * k + 1f;
                        colorModeRt.offsetMin += new Vector2(0f, shift);
                        colorModeRt.offsetMax += new Vector2(0f, shift);
                        LayoutRebuilder.ForceRebuildLayoutImmediate(parentRt);

                        var cm1 = new Vector3[4]; colorModeRt.GetWorldCorners(cm1);
                        cmL = cm1[0].x; cmB = cm1[0].y; cmR = cm1[2].x; cmT = cm1[2].y;
                        // Set only after a real move, so the next opening does not shift the row
                        // again.
                        _shiftApplied = true;
                    }
                    Plugin.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[CPP] 布局实测 ColorMode L={0:0.0} B={1:0.0} T={2:0.0}", cmL, cmB, cmT));
                }

                // 信息带落点：ColorMode 顶之上，与 SliderAll 同宽
                PlaceRowWorld(_rowInfo, parentRt, saL, cmT + 2f, saR, cmT + 2f + 22f);
                // 标签落点：ColorMode 左侧
                PlaceLabelWorld(parentRt, cmL + 6f, cmB + 2f, cmL + 76f, cmT - 2f);
                // The strip spans SliderAll's width from 2 to 24 units above the mode row's top;
                // the label spans 70 units from 6 units in from the row's left edge, inset 2 units
                // top and bottom.
                Plugin.Log("[CPP] 行坐标落定");
            }
            catch (Exception ex) { Plugin.Log("[CPP] 布局失败: " + ex.Message); }
        }

        /// <summary>
        /// Refreshes the hex cells while the strip is active. Errors are swallowed, so a half-built
        /// panel just shows nothing for that tick.
        /// </summary>
        private void Update()
        {
            try
            {
                if (_inst == null || _rowInfo == null || !_rowInfo.activeSelf) return;
                _timer -= Time.deltaTime;
                if (_timer > 0f) return;
                // The timer is reset only after it expires, so refreshes are at least 0.15 s apart
                // regardless of frame rate.
                _timer = 0.15f;

                // --- 贴图十六进制颜色显示 ---
                var cha = CurrentCha();
                // Both indexes are range-checked against the live coordinate before use, since the
                // slot from a tracked colour set may not match the current outfit.
                bool hasBase = (cha != null) && CurSlot >= 0 && CurSlot < cha.nowCoordinate.clothes.parts.Length
                               && CurCi >= 0 && CurCi < cha.nowCoordinate.clothes.parts[CurSlot].colorInfo.Length;
                Color baseCol, tex;
                if (hasBase)
                {
                    var ci = cha.nowCoordinate.clothes.parts[CurSlot].colorInfo[CurCi];
                    baseCol = ci.baseColor;
                    tex = ColorPanelPlus.SampleTexAvg(ColorPanelPlus.BaseTexOf(cha, CurSlot));
                }
                else
                {
                    // Without a valid slot, the base colour falls back to Setup's colour and the
                    // texture to white; neither value is shown.
                    baseCol = _lastColor.HasValue ? _lastColor.Value : Color.white;
                    tex = Color.white;
                }

                //取色器颜色用于 HSV/RGB 格
                Color picked;
                // Only the cell matching the active mode shows the picked colour; the other shows
                // a placeholder, as does the texture cell when there is no slot.
                bool hasPick = TryGetPickedColor(out picked);
                bool hsv = _toggleHSV != null ? _toggleHSV.isOn : _pickerIsHsv;

                if (_hexTex != null) _hexTex.text = hasBase ? ToHex(tex) : "#------";
                if (_hexHsv != null) _hexHsv.text = (hasPick && hsv) ? ToHex(picked) : "#--";
                if (_hexRgb != null) _hexRgb.text = (hasPick && !hsv) ? ToHex(picked) : "#--";
            }
            catch { }
        }
    }
}
