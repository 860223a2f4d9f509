/*
 * Applies background, lighting and body settings in the character maker and in the main-game H
 * scene, and reports the current background state as JSON. ApplySceneColorQp is the entry point
 * for a query-parameter dictionary. It sends light keys to the H-scene light or the maker light,
 * bg to ApplyBgColor, ambient to the game config, and body keys through ApplyMannequinSpec,
 * collecting applied and failed entries for the reply. ApplyBgColor stores the chosen colour in
 * the shared _fixedBg. PollNativeBgChange later compares the maker backdrop against it, so a
 * colour picked in the native UI is adopted and saved to the BgColor setting. _bgFlatState (flat
 * or lit) and _bgDustState are read by several methods, and shaders replaced in flat mode are kept
 * in _origBgShader and _origMapBgShader so lit mode can put them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Manager;
using CharaCustom;
using HarmonyLib;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Colours the background through two independent branches: the main-game config and
        /// camera, then the maker backdrop. Each branch has its own try, so a failure in one still
        /// lets the other run. Returns true when either branch gets through. The first branch sets
        /// it as soon as the config write succeeds, even with no main camera, so outside the maker
        /// the result is usually true.
        /// </summary>
        static bool ApplyBgColor(Color col, CustomBase customBase)
        {
            bool any = false;
            // 主游戏背景：写 Manager.Config.GraphicData.BackColor，并把主相机改为单色清屏
            try
            {
                // The config write comes first, so the stored colour is updated even when
                // Camera.main is null and the camera block is skipped.
                Manager.Config.GraphicData.BackColor = col;
                if (Camera.main != null)
                {
                    Camera.main.backgroundColor = col;
                    // SolidColor makes the camera clear to backgroundColor instead of a skybox,
                    // which is what makes the new colour visible.
                    Camera.main.clearFlags = CameraClearFlags.SolidColor;
                }
                // _fixedBg is the reference colour PollNativeBgChange compares against. Later
                // maker-side changes are measured from this value.
                _fixedBg = col;
                _fixedBgActive = true;
                any = true;
            }
            catch { }

            // 捏人界面：CharaCustom.CustomControl.draw3D = true，并改 rendBG 材质颜色
            try
            {
                // The maker branch needs a CustomBase that has a control. Otherwise only a warning
                // is logged, and any keeps the first branch's result.
                var ctrl = customBase != null ? customBase.customCtrl : null;
                if (ctrl != null)
                {
                    ctrl.draw3D = true;

                    // rendBG is non-public and is read by reflection. If the field is missing or
                    // is not a Renderer, rb is null, and only the log line, the Map3D board and
                    // the dust steps below run.
                    var f = typeof(CustomControl).GetField("rendBG", BindingFlags.NonPublic | BindingFlags.Instance);
                    var rb = f != null ? f.GetValue(ctrl) as Renderer : null;
                    string cLog = "-";
                    string tLog = "-";
                    string shaderLog = "-";
                    if (rb != null)
                    {
                        // Renderer.material hands this renderer its own material instance, so
                        // shader and colour changes stay on this backdrop and do not affect the
                        // shared asset.
                        Material mat = rb.material;
                        // Flat mode swaps in an unlit shader so the colour shows exactly as given.
                        // Lit mode keeps the game shader and goes through the game's own colour
                        // call.
                        if (_bgFlatState)
                        {
                            // 切到 Unlit/Color 直出，只用 _Color
                            Shader flatShader = Shader.Find("Unlit/Color");
                            if (flatShader != null && mat.shader != flatShader)
                            {
                                // The original shader is captured only on the first switch.
                                // Repeated flat applies therefore cannot overwrite it with
                                // Unlit/Color, and lit mode can still restore the true original.
                                if (_origBgShader == null) _origBgShader = mat.shader;
                                mat.shader = flatShader;
                                shaderLog = "Unlit/Color";
                            }
                            else shaderLog = "Unlit/Color(已是)";

                            if (mat.HasProperty("_Color")) { mat.SetColor("_Color", col); cLog = mat.GetColor("_Color").ToString(); }
                        }
                        else
                        {
                            // 还原原 shader
                            if (_origBgShader != null && mat.shader != _origBgShader) { mat.shader = _origBgShader; shaderLog = "还原" + _origBgShader.name; }

                            // 官方 ChangeBGColor，再写 _Color
                            ctrl.ChangeBGColor(col);
                            // _Color is written again after ChangeBGColor, so the material ends up
                            // holding exactly col in _Color whatever that call wrote.
                            if (mat.HasProperty("_Color")) { mat.SetColor("_Color", col); cLog = mat.GetColor("_Color").ToString(); }

                            // 背景板贴图换成纯白，避免再染一遍目标色
                            if (mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null)
                            {
                                // The texture is only replaced when one is bound. tLog records the
                                // swap for the summary log line.
                                mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                                tLog = "已中和";
                            }
                        }
                    }
                    // A "-" in this log means that step was not taken, for example when rb was
                    // null or the shader was already in place.
                    Log("[校光] bg 官方路径: draw3D=true(单色); 模式=" + (_bgFlatState ? "Unlit直出" : "lit双端") + "; _Color=" + cLog + "; 纹理=" + tLog + "; shader=" + shaderLog);

                    // Map3D 背景板（p_ai_mi_createBG00_00）同步到目标色
                    try
                    {
                        // GameObject.Find matches active objects only, so an inactive board is
                        // reported as not found.
                        var mapBg = GameObject.Find("p_ai_mi_createBG00_00");
                        if (mapBg != null)
                        {
                            var mr = mapBg.GetComponent<Renderer>();
                            if (mr != null)
                            {
                                Material mm = mr.material;
                                if (_bgFlatState)
                                {
                                    Shader flatShader = Shader.Find("Unlit/Color");
                                    // This board uses its own capture-once field, so the two
                                    // boards restore their originals independently of each other.
                                    if (flatShader != null && mm.shader != flatShader) { if (_origMapBgShader == null) _origMapBgShader = mm.shader; mm.shader = flatShader; }
                                    if (mm.HasProperty("_Color")) mm.SetColor("_Color", col);
                                }
                                else
                                {
                                    if (_origMapBgShader != null && mm.shader != _origMapBgShader) mm.shader = _origMapBgShader;
                                    if (mm.HasProperty("_Color")) mm.SetColor("_Color", col);
                                    // In lit mode both colour slots get col. _Color2 is the slot
                                    // PollNativeBgChange reads on rendBG in this mode.
                                    if (mm.HasProperty("_Color2")) mm.SetColor("_Color2", col);
                                }
                                Log("[校光] bg Map3D 板已同步: " + mm.shader.name + " _Color=" + col.ToString());
                            }
                        }
                        else LogWarn("[校光] Map3D 背景板 p_ai_mi_createBG00_00 未找到");
                    }
                    catch (Exception exMap) { LogWarn("[校光] Map3D 板同步异常: " + exMap.Message); }

                    // Dust visibility is reapplied after every maker background change. Without
                    // this, particles could stay in the wrong state for the new backdrop.
                    ApplyDustPolicy();   // 按 _bgDustState 开/关尘埃粒子
                    any = true;
                }
                else LogWarn("[校光] customCtrl 为空（不在捏人场景？）");
            }
            catch (Exception ex) { LogWarn("[校光] bg 捏人分支异常: " + ex.Message); }

            return any;
        }

        // bg 颜色改变后背景尘埃粒子归位：按 _bgDustState 开/关
        static void ResetBgDust()
        {
            // Only forwards to ApplyDustPolicy, so the dust rules live in one place.
            ApplyDustPolicy();
        }

        // 背景探针：枚举相机 + 天空盒/环境光/捏人背景板/Map3D 背景板/主相机背景色
        string ServeBgProbe()
        {
            // Builds the JSON reply by hand. Any exception throws away the partial text and
            // returns Json.Err with the full error instead.
            try
            {
                var sb = new StringBuilder("{\"ok\":true,\"cameras\":[");
                bool first = true;
                // The first flag puts a comma before every camera object except the first, keeping
                // the array valid.
                foreach (var cm in FindObjectsOfType<Camera>())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    sb.Append("\"name\":").Append(Json.Esc(cm.name));
                    sb.Append(",\"enabled\":").Append(cm.enabled ? "true" : "false");
                    // Invariant culture keeps '.' as the decimal mark on any system locale, which
                    // valid JSON numbers require.
                    sb.Append(",\"depth\":").Append(cm.depth.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(",\"clearFlags\":").Append(Json.Esc(cm.clearFlags.ToString()));
                    // ColorHex drops alpha, so only "#RRGGBB" is reported.
                    sb.Append(",\"bgColor\":\"").Append(ColorHex(cm.backgroundColor)).Append('"');
                    sb.Append(",\"cullingMask\":").Append(cm.cullingMask);
                    // With no render texture, the literal JSON null is written instead of a quoted
                    // name.
                    sb.Append(",\"targetTexture\":").Append(cm.targetTexture != null ? Json.Esc(cm.targetTexture.name) : "null");
                    sb.Append('}');
                }
                sb.Append("],\"skybox\":");
                var skb = RenderSettings.skybox;
                if (skb != null)
                {
                    sb.Append("{\"shader\":").Append(Json.Esc(skb.shader.name));
                    // Tint and colour keys appear only when the skybox shader defines those
                    // properties.
                    if (skb.HasProperty("_Tint")) sb.Append(",\"tint\":\"").Append(ColorHex(skb.GetColor("_Tint"))).Append('"');
                    if (skb.HasProperty("_Color")) sb.Append(",\"color\":\"").Append(ColorHex(skb.GetColor("_Color"))).Append('"');
                    sb.Append('}');
                }
                else sb.Append("null");
                sb.Append(",\"ambient\":{\"color\":\"").Append(ColorHex(RenderSettings.ambientLight)).Append("\",\"intensity\":").Append(RenderSettings.ambientIntensity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",\"mode\":").Append(Json.Esc(RenderSettings.ambientMode.ToString())).Append('}');

                // The rendBG and mapBg entries are added only when a maker CustomBase with a
                // control exists. In other scenes both keys are absent from the reply.
                var cb = FindObjectOfType<CustomBase>();
                if (cb != null && cb.customCtrl != null)
                {
                    var f = typeof(CustomControl).GetField("rendBG", BindingFlags.NonPublic | BindingFlags.Instance);
                    var rb = f != null ? f.GetValue(cb.customCtrl) as Renderer : null;
                    if (rb != null) sb.Append(",\"rendBG\":{\"shader\":").Append(Json.Esc(rb.material.shader.name)).Append(",\"_Color\":\"").Append(ColorHex(rb.material.GetColor("_Color"))).Append("\"}");
                    var mapBg = GameObject.Find("p_ai_mi_createBG00_00");
                    if (mapBg != null) { var r = mapBg.GetComponent<Renderer>(); if (r != null) sb.Append(",\"mapBg\":{\"shader\":").Append(Json.Esc(r.material.shader.name)).Append(",\"_Color\":\"").Append(ColorHex(r.material.GetColor("_Color"))).Append("\"}"); }
                }
                // mainCamBg is omitted when there is no camera tagged as main.
                if (Camera.main != null) sb.Append(",\"mainCamBg\":\"").Append(ColorHex(Camera.main.backgroundColor)).Append('"');
                sb.Append('}');
                // The same text that is returned is also written to the log.
                Log("[bgprobe] " + sb.ToString());
                return sb.ToString();
            }
            catch (Exception ex) { return Json.Err(FullError(ex)); }
        }

        static string ColorHex(Color c)
        {
            // Each channel is clamped to 0–1, scaled by 255 and rounded, e.g. (1, 0.5, 0) gives
            // 255, 128, 0, which is "#FF8000". Values above 1 become FF, and alpha is ignored.
            return string.Format("#{0:X2}{1:X2}{2:X2}", Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f), Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f));
        }

        // 检测原生手动改色：读 rendBG 的 _Color2（Unlit 直出时 _Color），
        // 与 _fixedBg 差异超过阈值 → 跟随并写回 BgColor 配置。仅在捏人场景有效。
        void PollNativeBgChange()
        {
            try
            {
                // This only runs in the maker, and only once ApplyBgColor has set _fixedBg. Every
                // exception is swallowed, so the caller is never interrupted.
                var cb = FindObjectOfType<CustomBase>();
                if (cb == null || cb.customCtrl == null) return;
                var f = typeof(CustomControl).GetField("rendBG", BindingFlags.NonPublic | BindingFlags.Instance);
                var rb = f != null ? f.GetValue(cb.customCtrl) as Renderer : null;
                if (rb == null) return;
                Material m = rb.material;
                // The property read follows the mode: _Color when flat, because the unlit shader
                // only uses that slot, and _Color2 when lit.
                string cp = _bgFlatState ? "_Color" : "_Color2";
                if (!m.HasProperty(cp) || !_fixedBg.HasValue) return;
                Color cur = m.GetColor(cp);
                Color fx = _fixedBg.Value;
                // The per-channel tolerance is 0.004. One 8-bit step (1/255 ≈ 0.0039) is still
                // ignored, while two steps (≈ 0.0078) in any channel count as a native change.
                if (Mathf.Abs(cur.r - fx.r) < 0.004f && Mathf.Abs(cur.g - fx.g) < 0.004f && Mathf.Abs(cur.b - fx.b) < 0.004f) return;
                // Alpha is forced to 1 whatever the picked colour carried.
                Color on = new Color(cur.r, cur.g, cur.b, 1f);
                // 同步 _Color，让面对相机那侧也跟随原生选色
                if (m.HasProperty("_Color")) m.SetColor("_Color", on);
                // Updating _fixedBg makes the next poll see a match, so the same change is saved
                // only once.
                _fixedBg = on;
                // Converts back to the 0–255 text form, e.g. (0.2, 0.4, 0.6) becomes "51,102,153".
                // This matches what ApplyLight and ApplySceneColorQp parse.
                string rgbText = Mathf.RoundToInt(on.r * 255f).ToString() + "," + Mathf.RoundToInt(on.g * 255f).ToString() + "," + Mathf.RoundToInt(on.b * 255f).ToString();
                _bgColor.Value = rgbText;   // 写回配置
                Log("[校光] 检测到原生手动改色 → 跟随并写回 BgColor: " + rgbText);
            }
            catch { }
        }

        // 在捏人场景且 BgAuto 开启时，重新应用背景
        void ReapplyBgIfInMaker()
        {
            try
            {
                // The maker counts as open when the scene name starts with "Custom" or an active
                // object named CharaCustom exists.
                string sc = SceneManager.GetActiveScene().name;
                bool inMaker = sc.StartsWith("Custom") || GameObject.Find("CharaCustom") != null;
                if (!inMaker) return;
                if (!_bgAuto.Value) return;   // 总开关关 → 背景默认，不叠加
                // The background work itself runs in AutoBgCo. It starts only after both checks
                // pass, and any exception from the checks is swallowed.
                StartCoroutine(AutoBgCo());
            }
            catch { }
        }

        // 灯光固定：按配置设置捏人界面 CustomBase.lightCustom 的颜色/强度/朝向
        void ApplyLight(CustomBase customBase)
        {
            try
            {
                // Does nothing except log a warning when there is no maker light.
                var light = customBase != null ? customBase.lightCustom : null;
                if (light == null) { LogWarn("[校光] lightCustom 为空，灯光未应用"); return; }
                string lcs = _lightColor.Value.Trim();
                var parts = lcs.Split(',');
                // cr reads component i of the comma list and falls back to 255 when it is missing
                // or unparseable. For example, "200,x" gives 200, 255, 255.
                Func<int, float, float> cr = (i, def) => { float v; return (i < parts.Length && float.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) ? v : def; };
                // Config values are 0–255 and are divided down to Unity's 0–1 range.
                Color col = new Color(cr(0, 255f) / 255f, cr(1, 255f) / 255f, cr(2, 255f) / 255f, 1f);   // 0-255
                light.color = col;
                // Intensity is clamped to 0–4, so a configured 6 becomes 4.
                light.intensity = Mathf.Clamp(_lightPower.Value, 0f, 4f);
                // Only X and Y come from config. Z is always reset to 0, and the rotation is
                // relative to the light's parent.
                light.transform.localRotation = Quaternion.Euler(_lightRotX.Value, _lightRotY.Value, 0f);
                Log("[校光] 灯光固定: 颜色=" + lcs + " 强度=" + light.intensity + " 朝向=" + _lightRotX.Value + "/" + _lightRotY.Value);
            }
            catch (Exception ex) { LogWarn("[校光] 灯光固定异常: " + ex.Message); }
        }


        /// <summary>
        /// Returns Json.Ok with "applied" joined by commas and, when present, "failed" joined by a
        /// full-width semicolon. Json.Err is returned when no key produced either kind of entry.
        /// </summary>
        string ApplySceneColorQp(Dictionary<string, string> qp)
        {
            // Parse3 copies the defaults first, so the caller's default array is never modified.
            // It then overrides only the first three parseable parts, e.g. "10,,x" with a default
            // of 255 gives 10, 255, 255.
            Func<string, float[], float[]> Parse3 = delegate(string s, float[] def)
            {
                float[] o = new float[] { def[0], def[1], def[2] };
                string[] p = s.Split(',');
                for (int k = 0; k < 3 && k < p.Length; k++) { float v; if (float.TryParse(p[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) o[k] = v; }
                return o;
            };
            // Num looks up a key and parses it with invariant culture, returning def when the key
            // is absent or does not parse.
            Func<string, float, float> Num = delegate(string key, float def)
            {
                float v2; string sv2;
                return (qp.TryGetValue(key, out sv2) && float.TryParse(sv2, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v2)) ? v2 : def;
            };
            List<string> applied = new List<string>();
            List<string> failed = new List<string>();
            // Both lookups are done once and shared by the light, bg and body steps below.
            var cha0 = GetTarget(0);
            var customBase = FindObjectOfType<CustomBase>();

            // The light block is entered when any of the four light keys is present, even if only
            // rotx is given.
            bool wantLightEnv = qp.ContainsKey("light") || qp.ContainsKey("rotx") || qp.ContainsKey("roty") || qp.ContainsKey("power");
            if (wantLightEnv)
            {
                // 主游戏 H 场景优先（HSceneSprite.infoMapLight：主光+sublights 颜色、objCharaLight 朝向）
                // 否则走捏人 CustomBase.lightCustom
                var mapSprite = FindObjectOfType<HSceneSprite>();
                // The H scene takes precedence. When an HSceneSprite exists, the maker light is
                // never touched, even if a CustomBase also exists.
                if (mapSprite != null)
                {
                    Log("[校光] 场景=主游戏/H HSceneSprite@" + mapSprite.GetInstanceID());
                    var infoMapLightField = typeof(HSceneSprite).GetField("infoMapLight", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The as cast yields null when the field holds another type, and that case is
                    // reported as a failure.
                    var lightInfo = infoMapLightField == null ? null : infoMapLightField.GetValue(mapSprite) as HScene.LightInfo;
                    if (lightInfo == null || lightInfo.light == null) failed.Add("light=infoMapLight 不可用");
                    else
                    {
                        string s;
                        if (qp.TryGetValue("light", out s))
                        {
                            float[] rgb = Parse3(s, new float[] { 255f, 255f, 255f });
                            // RGB comes from the parameter in 0–255, while the light's existing
                            // alpha is kept.
                            lightInfo.light.color = new Color(rgb[0] / 255f, rgb[1] / 255f, rgb[2] / 255f, lightInfo.light.color.a);
                            // Sub-lights copy the main light's final colour, so every light in the
                            // set shows the same tint.
                            if (lightInfo.sublights != null) foreach (var sl in lightInfo.sublights) if (sl != null) sl.color = lightInfo.light.color;
                            applied.Add("light=" + s);
                        }
                        if (qp.ContainsKey("rotx") || qp.ContainsKey("roty"))
                        {
                            // Missing axes default to the current local Euler angles, so sending
                            // only rotx keeps the present Y. Z is always reset to 0.
                            var er = lightInfo.objCharaLight.transform.localEulerAngles;
                            float rx = Num("rotx", er.x); float ry = Num("roty", er.y);
                            lightInfo.objCharaLight.transform.localRotation = UnityEngine.Quaternion.Euler(rx, ry, 0f);
                            applied.Add("rotx=" + rx + "&roty=" + ry);
                        }
                        if (qp.TryGetValue("power", out s))
                        {
                            // Num parses the value again, so an unparseable power keeps the
                            // current intensity before the 0–4 clamp. The applied entry records
                            // the clamped value.
                            float pw = Mathf.Clamp(Num("power", lightInfo.light.intensity), 0f, 4f);
                            lightInfo.light.intensity = pw;
                            applied.Add("power=" + pw);
                        }
                    }
                }
                else if (customBase != null)
                {
                    // Logs how many CustomBase objects exist and which one FindObjectOfType
                    // returned, which shows which instance the changes land on.
                    var bs = FindObjectsOfType<CustomBase>(); Log("[校光] 场景=maker CustomBase×" + bs.Length + " 命中@" + customBase.GetInstanceID() + " lightCustom=" + (customBase.lightCustom != null ? customBase.lightCustom.GetInstanceID().ToString() : "NULL"));
                    Light lc = customBase.lightCustom;
                    if (lc == null) failed.Add("light=lightCustom 未初始化");
                    else
                    {
                        string s;
                        if (qp.TryGetValue("light", out s))
                        {
                            float[] rgb = Parse3(s, new float[] { 255f, 255f, 255f });
                            lc.color = new Color(rgb[0] / 255f, rgb[1] / 255f, rgb[2] / 255f, lc.color.a);   // 0-255
                            Log("[校光] light 已写并回读: " + lc.color + " 强度=" + lc.intensity);
                            applied.Add("light=" + s);
                        }
                        if (qp.ContainsKey("rotx") || qp.ContainsKey("roty"))
                        {
                            var er = lc.transform.localEulerAngles;
                            float rx = Num("rotx", er.x); float ry = Num("roty", er.y);
                            lc.transform.localRotation = UnityEngine.Quaternion.Euler(rx, ry, 0f);
                            applied.Add("rotx=" + rx + "&roty=" + ry);
                        }
                        // Same 0–4 clamp as the H branch, but here the applied entry records the
                        // raw parameter text rather than the clamped value.
                        if (qp.TryGetValue("power", out s)) { lc.intensity = Mathf.Clamp(Num("power", lc.intensity), 0f, 4f); applied.Add("power=" + s); }
                    }
                }
                else failed.Add("light=无主游戏 HSceneSprite 也无捏人 CustomBase");
            }
            string val;
            if (qp.TryGetValue("bg", out val))
            {
                // Missing or unparseable background components default to mid grey (128), e.g.
                // "255" becomes (255, 128, 128).
                float[] bf = Parse3(val, new float[] { 128f, 128f, 128f });
                Color bc = new Color(bf[0] / 255f, bf[1] / 255f, bf[2] / 255f, 1f);
                // Failure is reported only when neither branch of ApplyBgColor got through.
                if (ApplyBgColor(bc, customBase))
                {
                    applied.Add("bg=" + val);
                }
                else failed.Add("bg=设置失败（无相机也无 customCtrl）");
            }
            // 环境光开关：写 GraphicData.AmbientLight 并调用 BaseMap.EnvironmentLightObjectsVisible
            if (qp.TryGetValue("ambient", out val))
            {
                // Any value other than exactly "0" turns ambient on, so "1", "false" and an empty
                // string all count as on.
                bool ambientOn = (val != "0");
                Manager.Config.GraphicData.AmbientLight = ambientOn;
                // The config flag is written in every case, but the environment light objects are
                // toggled only when a BaseMap instance exists.
                if (SingletonInitializer<Manager.BaseMap>.instance != null) SingletonInitializer<Manager.BaseMap>.instance.EnvironmentLightObjectsVisible(ambientOn);
                applied.Add("ambient=" + (ambientOn ? "1" : "0"));
            }
            // 人体定制：mannequin 时补默认 skin/nip/lip/posepause/pushup
            if (cha0 != null)
            {
                // Body keys are handled only when GetTarget(0) returns a character. Without one
                // they are ignored, and if nothing else applied, the reply is the
                // no-valid-parameter error.
                Dictionary<string, string> mq = qp;
                if (qp.ContainsKey("mannequin") && qp["mannequin"] != "0")
                {
                    // Works on a copy, so the caller's dictionary is left unchanged. Only missing
                    // keys are filled, so an explicit skin or nip value still wins over the
                    // default.
                    mq = new Dictionary<string, string>(qp);
                    if (!mq.ContainsKey("skin")) mq["skin"] = "225,225,225";
                    if (!mq.ContainsKey("nip")) mq["nip"] = "0";
                    if (!mq.ContainsKey("lip")) mq["lip"] = "0";
                    if (!mq.ContainsKey("posepause")) mq["posepause"] = "1";
                    if (!mq.ContainsKey("pushup")) mq["pushup"] = "1";
                }
                StashMannequinQp(mq);
                ApplyMannequinSpec(cha0, mq, customBase, applied, failed);
            }
            // Lists every key the method recognises, so a caller sending only unknown keys is told
            // what is supported.
            if (applied.Count == 0 && failed.Count == 0) return Json.Err("无有效参数（支持 light/rotx/roty/power/bg/ambient/skin/mannequin/nip/lip/posepause/pushup；RGB 0-255）");
            var res = new Dictionary<string, object>{{"applied", string.Join(",", applied.ToArray())}}; if (failed.Count > 0) res["failed"] = string.Join("；", failed.ToArray()); return Json.Ok(res);
        }


        /// <summary>
        /// Static cache from object name to the last instance found. It lets ApplyDustPolicy reach
        /// objects it has deactivated, which GameObject.Find no longer returns.
        /// </summary>
        static readonly Dictionary<string, GameObject> _dustObjs = new Dictionary<string, GameObject>();

        // 尘埃开关：按 _bgDustState 开/关背景特效层(o_ai_mi_createBG00_efect)与背景尘埃粒子
        static void ApplyDustPolicy()
        {
            int n = 0;
            // The effect layer and the three dust particle objects are all switched by the same
            // _bgDustState flag.
            foreach (string nm in new string[] { "o_ai_mi_createBG00_efect", "e_ai_ef_BGdust00_white", "e_ai_ef_BGdust00_blue", "e_ai_ef_BGdust00_fog" })
            {
                try
                {
                    var go = GameObject.Find(nm);
                    // GameObject.Find only returns active objects, so an object this loop switched
                    // off is taken from _dustObjs to switch it back on; a destroyed one reads null.
                    if (go != null) _dustObjs[nm] = go; else _dustObjs.TryGetValue(nm, out go);
                    if (go == null) continue;
                    // Only objects whose state differs are toggled, and n counts those actual
                    // changes.
                    if (go.activeSelf != _bgDustState) { go.SetActive(_bgDustState); n++; }
                }
                catch { }
            }
            // Logs only when something changed, so repeated calls with the same state stay quiet.
            if (n > 0) Log("[校光] 背景尘埃粒子已" + (_bgDustState ? "恢复 ×" : "关闭 ×") + n);
        }

        // 人体定制：按参数改 skin/nip/lip/posepause/pushup
        static void ApplyMannequinSpec(AIChara.ChaControl cha0, Dictionary<string, string> qp, CustomBase customBase, List<string> applied, List<string> failed)
        {
            // Same parsing rules as ApplySceneColorQp's Num, but it reads the possibly filled-in
            // mannequin dictionary passed in as qp.
            Func<string, float, float> Num = delegate(string key, float def)
            {
                float v2; string sv2;
                return (qp.TryGetValue(key, out sv2) && float.TryParse(sv2, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v2)) ? v2 : def;
            };
            string s;
            // 皮肤色：改 skinColor（可选 sgloss/smetallic），再重建身体/脸部贴图
            if (qp.TryGetValue("skin", out s))
            {
                // Skin colour is parsed as 0–255 RGB, and the body and face textures are then
                // rebuilt from the new colour.
                var skinParts = s.Split(',');
                AIChara.ChaFileBody bd1 = cha0.chaFile.custom.body;
                Color c1 = bd1.skinColor;
                // Missing components default to 128, not to the current skin colour, e.g. "200"
                // gives (200, 128, 128).
                float[] skinRgb = new float[] { 128f, 128f, 128f };
                for (int i = 0; i < 3 && i < skinParts.Length; i++) { float v; if (float.TryParse(skinParts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) skinRgb[i] = v; }
                // The new colour keeps the old skin alpha.
                var c2 = new Color(skinRgb[0] / 255f, skinRgb[1] / 255f, skinRgb[2] / 255f, c1.a);
                string glosp = "";
                // sgloss and smetallic are only read inside the skin block, so sending them
                // without skin changes nothing.
                if (qp.ContainsKey("sgloss")) { float g1 = bd1.skinGlossPower; bd1.skinGlossPower = Num("sgloss", g1); glosp = glosp + " | 光泽 " + g1 + " → " + bd1.skinGlossPower; }
                if (qp.ContainsKey("smetallic")) { float m1 = bd1.skinMetallicPower; bd1.skinMetallicPower = Num("smetallic", m1); glosp = glosp + " | 质感 " + m1 + " → " + bd1.skinMetallicPower; }
                bd1.skinColor = c2;
                Log("[校光] skin 逐项: 皮肤色 " + c1.ToString() + " → " + c2.ToString() + "（串值 " + s + "）" + glosp + "（未列出的项未动）");
                // Body and face textures are both rebuilt, each after its colour update flag is
                // raised, because skin colour appears on both meshes.
                cha0.AddUpdateCMBodyColorFlags(true, false, false, false);
                cha0.CreateBodyTexture();
                cha0.AddUpdateCMFaceColorFlags(true, false, false, false, false, false, false);
                cha0.CreateFaceTexture();
                applied.Add("skin=" + s);
            }
            // 乳首：只改 nipColor 透明度，再 ChangeNipColor/ChangeNipGloss
            if (qp.ContainsKey("nip"))
            {
                AIChara.ChaFileBody bd = cha0.chaFile.custom.body;
                Color c = bd.nipColor;
                float a1 = c.a;
                // Only the nipple colour's alpha changes. An unparseable value keeps the current
                // alpha.
                c.a = Num("nip", c.a);

                bd.nipColor = c;
                cha0.ChangeNipColor();
                cha0.ChangeNipGloss();
                Log("[校光] nip 逐项: 透明度 " + a1 + " → " + c.a + "（ChangeNipColor/Gloss 已调，颜色其余分量未动）");
                applied.Add("nip=" + qp["nip"]);
            }
            // 唇：改 makeup.lipId + CreateFaceTexture
            if (qp.ContainsKey("lip"))
            {
                // The parsed float is truncated by the int cast, so "2.9" gives lip ID 2. An
                // unparseable value keeps the current ID.
                cha0.chaFile.custom.face.makeup.lipId = (int)Num("lip", cha0.chaFile.custom.face.makeup.lipId);
                cha0.CreateFaceTexture();
                Log("[校光] lipId → " + cha0.chaFile.custom.face.makeup.lipId);
                applied.Add("lip=" + qp["lip"]);
            }
            // posepause：暂停/恢复姿势
            if (qp.ContainsKey("posepause"))
            {
                // Values of 0.5 or more pause and smaller values resume. A missing or unparseable
                // value defaults to 1, which pauses, while "0" resumes.
                SetPosePaused(cha0, Num("posepause", 1f) >= 0.5f, customBase);
                Log("[校光] posepause=" + qp["posepause"]);
                applied.Add("posepause=" + qp["posepause"]);
            }
            // pushup：经反射设置 PushUp 插件（PushUpAI.PushUpController）的 Bra/Top 参数并 RecalculateBody
            // mannequin 且未给 pushup 时默认套用
            if ((qp.ContainsKey("pushup") && qp["pushup"] != "0") || (qp.ContainsKey("mannequin") && qp["mannequin"] != "0" && !qp.ContainsKey("pushup")))
            {
                try
                {
                    // Searches every loaded assembly for the controller type by full name and uses
                    // the first match. If none is found, a failed entry is added.
                    Type pushUpType = null;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        pushUpType = asm.GetType("PushUpAI.PushUpController");
                        if (pushUpType != null) break;
                    }
                    Log("[校光] pushup: 类型探测=" + (pushUpType != null ? pushUpType.FullName : "NULL"));
                    if (pushUpType == null) failed.Add("pushup=PushUp 插件未安装");
                    else
                    {
                        // The controller must sit on the same GameObject as cha0.
                        Component pc = cha0.GetComponent(pushUpType);
                        Log("[校光] pushup: 控制器=" + (pc != null ? pc.GetInstanceID().ToString() : "NULL") + " @ " + cha0.name);
                        if (pc == null) failed.Add("pushup=控制器缺失");
                        else
                {
                        var pInfo = pushUpType.GetProperty("Info");
                        // When Info is missing or null, the result is only logged, and neither
                        // applied nor failed gets a pushup entry.
                        object info = pInfo != null ? pInfo.GetValue(pc, null) : null;
                        Log("[校光] pushup: Info=" + (info != null ? "OK" : "NULL"));
                        if (info != null)
                        {
                            foreach (string pf in new string[] { "Bra", "Top" })
                            {
                                Type it = info.GetType();
                                object cd = null;
                                // Bra and Top are looked up as a property first and as a public
                                // field second.
                                var pf1 = it.GetProperty(pf);
                                if (pf1 != null) cd = pf1.GetValue(info, null);
                                else { var ff = it.GetField(pf); if (ff != null) cd = ff.GetValue(info); }
                                if (cd == null) { Log("[校光] pushup: Info." + pf + "=NULL"); continue; }
                                Type ct = cd.GetType();
                                // Reads a member by name for the log line, trying a property
                                // first, then a field, and returning null when neither exists.
                                Func<string, object> getMember = delegate(string n) { var pp = ct.GetProperty(n); if (pp != null) return pp.GetValue(cd, null); var ff = ct.GetField(n); return ff != null ? ff.GetValue(cd) : null; };
                                // Writes a writable property if there is one, otherwise a public
                                // field. A member that does not exist is skipped without error.
                                Action<string, object> setMember = delegate(string n, object v) { var pp = ct.GetProperty(n); if (pp != null && pp.CanWrite) pp.SetValue(cd, v, null); else { var ff = ct.GetField(n); if (ff != null) ff.SetValue(cd, v); } };
                                // Both Bra and Top get the same fixed settings: push-up enabled,
                                // every shaping amount at 0, nipples flattened and hidden,
                                // accessories kept visible.
                                setMember("EnablePushUp", true);
                                setMember("Firmness", 0f);
                                setMember("Lift", 0f);
                                setMember("PushTogether", 0f);
                                setMember("Squeeze", 0f);
                                setMember("CenterNipples", 0f);
                                setMember("FlattenNipples", true);
                                setMember("HideNipples", true);
                                setMember("HideAccessories", false);
                                setMember("Corset", 0f);
                                setMember("CorsetHalf", true);
                                Log("[校光] pushup: Info." + pf + " 回读 Enable=" + getMember("EnablePushUp") + " Firmness=" + getMember("Firmness") + " Flatten=" + getMember("FlattenNipples") + " HideNip=" + getMember("HideNipples") + "（应为 True/0/True/True）");
                            }
                            // The body is recalculated once, after both Bra and Top are set. If
                            // the method cannot be found, mi is null, Invoke throws, and the catch
                            // turns that into a failed entry.
                            var mi = pushUpType.GetMethod("RecalculateBody");
                            mi.Invoke(pc, null);
                            Log("[校光] pushup: RecalculateBody 已调");
                            applied.Add("pushup=1");
                        }
                    }   // else pc != null
                }       // else pushUpType != null
            }           // try
                catch (Exception pe) { failed.Add("pushup=失败:" + pe.Message); Log("[校光] pushup 异常: " + pe); }
            }

        }
    }
}
