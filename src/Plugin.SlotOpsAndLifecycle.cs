/*
 * Runs the per-slot edit commands against a ChaControl: it puts on accessories and hair, sets,
 * resets or copies clothing and accessory colors, and exports one part as a coordinate card. It
 * also runs the plugin's lifecycle. Awake binds the config entries, resets three toggles once,
 * installs the Harmony patches and starts an HttpListener on 127.0.0.1. The listener's background
 * thread hands each request to the thread pool. Update runs on the Unity main thread: it keeps
 * frame-time stats, starts background automation when the scene changes, prunes old render jobs
 * and drains _jobs, so game-object work stays on the main thread. _jobs, _renders, _pendingPng,
 * _running and _instance are shared between these threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Reflection;
using AIChara;
using BepInEx;
using CharaCustom;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ───────── 饰品 / 头发 / 颜色 ─────────
        private string DoAccessory(ChaControl cha, string[] p)
        {
            // p[1] to p[3] must exist. They are the slot, the category type and the item id. An
            // unparsable type falls back to 350, while an unparsable slot or id becomes -1 and
            // throws just below.
            int slot = ParseInt(p[1], -1);
            int type = ParseInt(p[2], 350);
            int id = ParseInt(p[3], -1);
            if (slot < 0 || id < 0) throw new Exception("bad slot/id");
            // Slots 0 to 19 live in the coordinate's own parts array; any higher slot is reachable
            // only through MoreAccessoriesSupport.
            if (slot >= 20 && !MoreAccessoriesSupport.Available) throw new Exception("slot>=20 requires MoreAccessories plugin");
            // The precheck runs before the PartsInfo is modified.
            LibraryCard.ItemPrecheck(cha, type, id, id, null);
            // type, id and the optional colors are written into the part before ChangeAccessory
            // and ChangeAccessoryColor, so both calls work from the new values.
            ChaFileAccessory.PartsInfo part = MoreAccessoriesSupport.GetPartsInfo(cha, slot);
            part.type = type;
            part.id = id;
            // The optional p[4], p[5] and p[6] are the color, gloss and metallic lists, each
            // separated by ';'. Any that are absent are passed as null and skipped.
            if (p.Length > 4) ApplyAccessoryColors(part, p[4], p.Length > 5 ? p[5] : null, p.Length > 6 ? p[6] : null);
            cha.ChangeAccessory(slot, type, id, "", false);
            cha.ChangeAccessoryColor(slot);
            // 回读确认：额外槽(>=20)由 MoreAccessories 持有，读自己的 PartsInfo
            int readBack = slot < 20 ? cha.nowCoordinate.accessory.parts[slot].id : part.id;
            // The log line is written before the readback check, so a mismatch that throws is
            // still recorded.
            Log("[SlotCmd] accessory slot=" + slot + " type=" + type + " id=" + id);
            if (readBack != id) throw new Exception("accessory 未穿上: slot=" + slot + " 期望id=" + id + " 回读=" + readBack);
            return "slot=" + slot + " type=" + type + " id=" + id;
        }

        private string DoHair(ChaControl cha, string[] p)
        {
            // p[1] is the hair part index and p[2] the item id; either one failing to parse gives
            // -1 and throws.
            int part = ParseInt(p[1], -1);
            int id = ParseInt(p[2], -1);
            if (part < 0 || id < 0) throw new Exception("bad part/id");
            // HairCat maps the part index to the list category that the precheck needs.
            LibraryCard.ItemPrecheck(cha, (int)HairCat(part), id, id, null);
            cha.ChangeHair(part, id, false);
            // Any exception while resetting the default hair colors is swallowed, so the hair
            // change above stands and the command still reports success.
            try
            {
                cha.SetHairAcsDefaultColorParameterOnly(part);
                cha.ChangeSettingHairColor(part, false, false, true);
            }
            catch { }
            Log("[SlotCmd] hair part=" + part + " id=" + id);
            return "part=" + part + " id=" + id;
        }

        /// <summary>颜色参数均为 ';' 分隔、按 colorInfo 下标依次写入；空项跳过。</summary>
        private void ApplyClothesColors(ChaFileClothes.PartsInfo pi, string baseColors, string gloss, string metallic)
        {
            // Example: baseColors "a;;b" writes colorInfo[0] and colorInfo[2] and leaves
            // colorInfo[1] alone. Entries past colorInfo.Length are ignored.
            if (!string.IsNullOrEmpty(baseColors))
            {
                string[] items = baseColors.Split(';');
                for (int i = 0; i < items.Length && i < pi.colorInfo.Length; i++)
                    if (!string.IsNullOrEmpty(items[i])) pi.colorInfo[i].baseColor = ParseColor(items[i]);
            }
            if (!string.IsNullOrEmpty(gloss))
            {
                string[] items = gloss.Split(';');
                for (int i = 0; i < items.Length && i < pi.colorInfo.Length; i++)
                    if (!string.IsNullOrEmpty(items[i])) pi.colorInfo[i].glossPower = ParseFloat(items[i], 0.5f);
            }
            if (!string.IsNullOrEmpty(metallic))
            {
                string[] items = metallic.Split(';');
                for (int i = 0; i < items.Length && i < pi.colorInfo.Length; i++)
                    if (!string.IsNullOrEmpty(items[i])) pi.colorInfo[i].metallicPower = ParseFloat(items[i], 0f);
            }
        }

        /// <summary>
        /// Mirrors ApplyClothesColors but writes the accessory's color field. smoothnessPower
        /// cannot be set through this path.
        /// </summary>
        private void ApplyAccessoryColors(ChaFileAccessory.PartsInfo pi, string colors, string gloss, string metallic)
        {
            if (!string.IsNullOrEmpty(colors))
            {
                string[] items = colors.Split(';');
                for (int i = 0; i < items.Length && i < pi.colorInfo.Length; i++)
                    if (!string.IsNullOrEmpty(items[i])) pi.colorInfo[i].color = ParseColor(items[i]);
            }
            if (!string.IsNullOrEmpty(gloss))
            {
                string[] items = gloss.Split(';');
                for (int i = 0; i < items.Length && i < pi.colorInfo.Length; i++)
                    if (!string.IsNullOrEmpty(items[i])) pi.colorInfo[i].glossPower = ParseFloat(items[i], 0.5f);
            }
            if (!string.IsNullOrEmpty(metallic))
            {
                string[] items = metallic.Split(';');
                for (int i = 0; i < items.Length && i < pi.colorInfo.Length; i++)
                    if (!string.IsNullOrEmpty(items[i])) pi.colorInfo[i].metallicPower = ParseFloat(items[i], 0f);
            }
        }

        private void DoResetClothesColors(ChaControl cha, string[] p)
        {
            int kind = ParseInt(p[1], -1);
            // The kind is checked by RequireIdx against the current clothes parts length before
            // that part is indexed.
            ChaFileClothes.PartsInfo part = cha.nowCoordinate.clothes.parts[RequireIdx(kind, cha.nowCoordinate.clothes.parts.Length, "kind")];
            // Every colorInfo entry is replaced by the default setting for that kind and index.
            // ChangeClothes then reloads the same id so the new colors are rebuilt.
            for (int i = 0; i < part.colorInfo.Length; i++) part.colorInfo[i] = cha.GetClothesDefaultSetting(kind, i);
            cha.ChangeClothes(kind, part.id, false);
        }

        private void DoResetAccessoryColors(ChaControl cha, string[] p)
        {
            int slot = ParseInt(p[1], -1);
            // The default colors come from the slot's "cmpAccessory" component, found by
            // GetCmpComponent. They are copied into the current coordinate's part and then
            // reapplied.
            object cmp = GetCmpComponent(cha, "cmpAccessory", slot);
            CopyAccessoryDefaultColors(cmp, cha.nowCoordinate.accessory.parts[slot]);
            cha.ChangeAccessoryColor(slot);
        }

        /// <summary>从角色卡读取同一槽位的颜色套用到当前角色。参数：卡路径(可含空格，URL 编码) … 槽位下标(最后一项)。</summary>
        private void DoColorsFromCard(ChaControl cha, string[] p, bool isAcc)
        {
            // The path is every token between the command and the last one, joined with spaces and
            // then URL-decoded. Example: ["cmd","C:/a","b%20c.png","3"] gives "C:/a b c.png" with
            // idx 3.
            string path = Uri.UnescapeDataString(string.Join(" ", p.Skip(1).Take(p.Length - 2)));
            int idx = ParseInt(p[p.Length - 1], -1);
            if (!File.Exists(path)) throw new Exception("card not found: " + path);
            // Accessory indices are limited to the 20 base slots; clothes indices are limited to
            // the current parts length.
            idx = RequireIdx(idx, isAcc ? 20 : cha.nowCoordinate.clothes.parts.Length, "idx");
            ChaFileControl card = new ChaFileControl();
            // The card is loaded into a separate ChaFileControl with the character's sex. Only its
            // coordinate is read; the character itself is never reloaded.
            card.LoadCharaFile(path, cha.sex, false, false);
            if (isAcc)
            {
                CopyAccessoryColorInfo(card.coordinate.accessory.parts[idx], cha.nowCoordinate.accessory.parts[idx]);
                cha.ChangeAccessoryColor(idx);
            }
            else
            {
                CopyClothesColorInfo(card.coordinate.clothes.parts[idx], cha.nowCoordinate.clothes.parts[idx]);
                // ChangeSettingClothesColor is invoked by reflection. When TryInvoke1 returns
                // false, the whole part is reloaded with its current id instead.
                if (!TryInvoke1(cha, "ChangeSettingClothesColor", idx)) cha.ChangeClothes(idx, cha.nowCoordinate.clothes.parts[idx].id, false);
            }
        }

        private static void CopyClothesColorInfo(ChaFileClothes.PartsInfo src, ChaFileClothes.PartsInfo dst)
        {
            // Only the shorter of the two colorInfo arrays is copied; any extra entries in dst
            // keep their values.
            int count = Mathf.Min(src.colorInfo.Length, dst.colorInfo.Length);
            for (int i = 0; i < count; i++)
            {
                ChaFileClothes.PartsInfo.ColorInfo s = src.colorInfo[i];
                // Each entry is rebuilt field by field into a new ColorInfo instead of assigning s
                // itself.
                dst.colorInfo[i] = new ChaFileClothes.PartsInfo.ColorInfo
                {
                    baseColor = s.baseColor,
                    glossPower = s.glossPower,
                    metallicPower = s.metallicPower,
                    pattern = s.pattern,
                    patternColor = s.patternColor,
                    layout = s.layout,
                    rotation = s.rotation
                };
            }
        }

        private static void CopyAccessoryColorInfo(ChaFileAccessory.PartsInfo src, ChaFileAccessory.PartsInfo dst)
        {
            int count = Mathf.Min(src.colorInfo.Length, dst.colorInfo.Length);
            for (int i = 0; i < count; i++)
            {
                ChaFileAccessory.PartsInfo.ColorInfo s = src.colorInfo[i];
                // Copies the four accessory color fields the same way, creating a new ColorInfo
                // per index.
                dst.colorInfo[i] = new ChaFileAccessory.PartsInfo.ColorInfo
                {
                    color = s.color,
                    glossPower = s.glossPower,
                    metallicPower = s.metallicPower,
                    smoothnessPower = s.smoothnessPower
                };
            }
        }

        /// <summary>把单个服装/饰品槽存成只含该部件的服装卡（其余槽清空），缩略图取该部件列表图，取不到用 1 像素白图。</summary>
        private void DoSavePart(ChaControl cha, string[] p, bool isAcc)
        {
            // p[1] is the slot index. Every token after it is joined with spaces and URL-decoded
            // to form the output path.
            int idx = ParseInt(p[1], -1);
            string path = Uri.UnescapeDataString(string.Join(" ", p.Skip(2)));
            idx = RequireIdx(idx, isAcc ? 20 : cha.nowCoordinate.clothes.parts.Length, "idx");
            // The coordinate is built from clones, so the zeroing below never touches the live
            // character.
            ChaFileCoordinate coord = new ChaFileCoordinate();
            coord.clothes = CloneClothes(cha.nowCoordinate.clothes);
            coord.accessory = CloneAccessory(cha.nowCoordinate.accessory);
            // First, every slot except idx is cleared in both arrays.
            for (int i = 0; i < coord.clothes.parts.Length; i++) if (i != idx) ZeroClothesPart(coord.clothes.parts[i]);
            for (int i = 0; i < coord.accessory.parts.Length; i++) if (i != idx) ZeroAccessoryPart(coord.accessory.parts[i]);
            // Then the other category is cleared entirely, idx included. Example: an accessory
            // save with idx 2 keeps only accessory slot 2 and no clothes.
            if (isAcc)
            {
                for (int i = 0; i < coord.clothes.parts.Length; i++) ZeroClothesPart(coord.clothes.parts[i]);
            }
            else
            {
                for (int i = 0; i < coord.accessory.parts.Length; i++) ZeroAccessoryPart(coord.accessory.parts[i]);
            }
            int id;
            ChaListDefine.CategoryNo cat;
            // The thumbnail category is the accessory type cast to CategoryNo, or ClothesCat for
            // the clothes slot and sex.
            if (isAcc)
            {
                ChaFileAccessory.PartsInfo acc = cha.nowCoordinate.accessory.parts[idx];
                id = acc.id;
                cat = (ChaListDefine.CategoryNo)acc.type;
            }
            else
            {
                id = cha.nowCoordinate.clothes.parts[idx].id;
                cat = ClothesCat(cha.sex, idx);
            }
            byte[] png = LoadThumbPng(cat, id) ?? OnePixelPng();
            // The thumbnail goes into pngData by reflection before SaveFile writes the card.
            SetBytesMember(coord, "pngData", png);
            coord.SaveFile(path, 0);
        }

        private byte[] OnePixelPng()
        {
            // A 1×1 white RGBA texture is encoded and then destroyed; the returned byte array does
            // not depend on the texture.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            byte[] png = tex.EncodeToPNG();
            Destroy(tex);
            return png;
        }

        internal byte[] LoadThumbPng(ChaListDefine.CategoryNo cat, int id)
        {
            // _thumbs.Get receives the category, the id and a factory. The factory builds the
            // select list for the category and loads the texture of the first entry with a
            // matching id. It returns null when there is no list, no match or no texture.
            return _thumbs.Get(cat, id, () =>
            {
                List<CustomSelectInfo> list = CvsBase.CreateSelectList(cat, ChaListDefine.KeyType.Unknown);
                if (list == null) return null;
                foreach (CustomSelectInfo info in list)
                {
                    if (info.id != id) continue;
                    Texture2D tex = CommonLib.LoadAsset<Texture2D>(info.assetBundle, info.assetName, false, "");
                    if (tex == null) return null;
                    try
                    {
                        // The finally block destroys the loaded texture even if EncodeToPNG
                        // throws, and the encoded bytes are still returned.
                        return tex.EncodeToPNG();
                    }
                    finally
                    {
                        Destroy(tex);
                    }
                }
                return null;
            });
        }

        /// <summary>读服装 prefab 上 CmpClothes 的默认三色（主色/花纹色/花纹/光泽/金属度）写入 pi。</summary>
        private static bool TryApplyPrefabDefaults(ChaControl cha, int kind, int id, ChaFileClothes.PartsInfo pi)
        {
            // Returns false when the list info, the bundle or asset names, the prefab or a
            // CmpClothes component is missing, and when anything throws.
            try
            {
                ChaListDefine.CategoryNo cat = ClothesCat(cha.sex, kind);
                ListInfoBase info = cha.lstCtrl.GetListInfo(cat, id);
                if (info == null) return false;
                string bundle = info.GetInfo(ChaListDefine.KeyType.MainAB);
                string asset = info.GetInfo(ChaListDefine.KeyType.MainObj);
                if (string.IsNullOrEmpty(bundle) || string.IsNullOrEmpty(asset)) return false;
                GameObject prefab = CommonLib.LoadAsset<GameObject>(bundle, asset, false, null);
                if (prefab == null) return false;
                CmpClothes cmp = prefab.GetComponentInChildren<CmpClothes>(true);
                if (cmp == null) return false;
                // Index i picks the matching 01, 02 or 03 defaults, so only the first three
                // colorInfo entries are written.
                for (int i = 0; i < 3; i++)
                {
                    ChaFileClothes.PartsInfo.ColorInfo ci = pi.colorInfo[i];
                    ci.baseColor = i == 0 ? cmp.defMainColor01 : i == 1 ? cmp.defMainColor02 : cmp.defMainColor03;
                    ci.patternColor = i == 0 ? cmp.defPatternColor01 : i == 1 ? cmp.defPatternColor02 : cmp.defPatternColor03;
                    ci.pattern = i == 0 ? cmp.defPtnIndex01 : i == 1 ? cmp.defPtnIndex02 : cmp.defPtnIndex03;
                    ci.glossPower = i == 0 ? cmp.defGloss01 : i == 1 ? cmp.defGloss02 : cmp.defGloss03;
                    ci.metallicPower = i == 0 ? cmp.defMetallic01 : i == 1 ? cmp.defMetallic02 : cmp.defMetallic03;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        void Awake()
        {
            // _instance is set first so that the static Log and LogWarn work during the rest of
            // Awake.
            _instance = this;
            InitAnim();
            // The port is read once, in StartServer, so a change takes effect only at the next
            // start.
            _port = Config.Bind("General", "Port", 18321, "HTTP 指令服务器端口（仅监听 127.0.0.1）");
            // The three render settings work together: at most this many frames, released early
            // once _stableFrames consecutive frames each take no more than _stableMs.
            _settleFrames = Config.Bind("Render", "AutoRenderSettleFrames", 60,
                "自动渲染落定【帧数上限】：动态平稳判定走不满时最多等这么多帧兜底");
            _stableMs = Config.Bind("Render", "AutoRenderStableMs", 25f,
                "动态落定【平稳帧时阈值】ms：单帧耗时≤此值视为平稳（60Hz 垂直同步基线16.7ms，建议 20~33）");
            _stableFrames = Config.Bind("Render", "AutoRenderStableFrames", 5,
                "动态落定【连续平稳帧数】：连续多少帧≤阈值即放行（建议 3~8）");
            _camWait = Config.Bind("RenderCamera", "CamWaitSeconds", 1.0f,
                "换装后固定等待秒数（反编译实锤：loadEnd 属性不覆盖换装流程，固定等待兜底）");
            // 自动背景/灯光默认关闭；下方配置自愈会把旧值回改 false。
            _bgAuto = Config.Bind("General", "BgAuto", false,
                "背景自动控制总开关：false=插件完全不碰背景（BgColor/BgDust 不生效），true=按 BgColor/BgDust 自动执行（v4.5.10 起默认 false）");
            _bgColor = Config.Bind("General", "BgColor", "151,151,151",
                "进入捏人时自动固定的背景色（R,G,B 0-255，默认 #979797 中性灰；清空=不设背景色，BgDust 仍生效）");
            _bgDust = Config.Bind("General", "BgDust", false,
                "背景尘埃星点：false=自动关闭（纯色干净底）；true=保留游戏原生尘埃粒子效果");
            // _bgDustState and, below, _bgFlatState copy the config values; their SettingChanged
            // handlers keep the copies in sync and reapply the background.
            _bgDustState = _bgDust.Value;
            _bgFollow = Config.Bind("General", "BgFollow", false,
                "原生改色跟随：true=在游戏 UI 手动改背景色后插件自动跟随（写回 BgColor）；false=插件值优先，手动改色会被下次自动应用覆盖（v4.5.10 起默认 false）");
            _bgFlat = Config.Bind("General", "BgFlat", true,
                "背景板 Unlit 纯色：true=背景不受光照/渐变/纹理影响，严格直出 BgColor；false=原版 lit 行为（受场景光影响）");
            _bgFlatState = _bgFlat.Value;
            _bgFlat.SettingChanged += (a, b) =>
            {
                _bgFlatState = _bgFlat.Value;
                ReapplyBgIfInMaker();
            };
            _lightAuto = Config.Bind("Lighting", "LightAuto", false,
                "进捏人自动固定灯光（角色光）（v4.5.10 起默认 false）");
            _lightColor = Config.Bind("Lighting", "LightColor", "255,255,255",
                "灯光颜色 R,G,B（三通道相等=无色偏；定规 R=255，G/B 与 255 差距≤15）");
            _lightPower = Config.Bind("Lighting", "LightPower", 1.2f,
                "照明强度（0~4）");
            _lightRotX = Config.Bind("Lighting", "LightRotX", 0f,
                "照明朝向俯仰（-90~90）");
            _lightRotY = Config.Bind("Lighting", "LightRotY", 0f,
                "照明朝向水平（0~360）");
            // Any lighting change triggers ReapplyBgIfInMaker.
            _lightAuto.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            _lightColor.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            _lightPower.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            _lightRotX.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            _lightRotY.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            // v4.5.12 一次性配置自愈：把旧默认(BgAuto/BgFollow/LightAuto=true)回改 false。仅执行一次。
            try
            {
                // The marker entry makes the reset run once. BgAuto, BgFollow and LightAuto are
                // forced to false only if they are true, then the marker is set and saved. A
                // failure is only logged.
                var mig = Config.Bind("General", "DefaultsMigrated_v4512", false,
                    "内部迁移标记：v4.5.12 已把旧版默认（自动灯光/背景开启）回改为关闭。请勿手动改动。");
                if (!mig.Value)
                {
                    bool changed = false;
                    if (_bgAuto.Value) { _bgAuto.Value = false; changed = true; }
                    if (_bgFollow.Value) { _bgFollow.Value = false; changed = true; }
                    if (_lightAuto.Value) { _lightAuto.Value = false; changed = true; }
                    if (changed) Logger.LogInfo("[SlotCmd] v4.5.12 配置自愈：BgAuto/BgFollow/LightAuto 已由旧默认(true)回改为 false（一次性迁移，F1 可再开启）");
                    mig.Value = true;
                    Config.Save();
                }
            }
            catch (Exception ex) { Logger.LogWarning("[SlotCmd] 配置自愈失败(不影响运行): " + ex.Message); }
            // BgFlat 补丁
            try
            {
                // Each patch group gets its own Harmony id and its own try, so one failed patch
                // does not block the rest of Awake.
                var hBgFlat = new Harmony("HS2_ZALNEZOSlotCommandServer.bgflat");
                hBgFlat.PatchAll(typeof(BgFlatChangePatch));
            }
            catch (Exception ex) { Logger.LogWarning("[SlotCmd] BgFlat 补丁挂载失败: " + ex.Message); }
            // zombie 守卫：挂 FaceBlendShape.OnLateUpdate 前置
            try
            {
                // FaceBlendShape is found by name and OnLateUpdate by reflection, non-public
                // included. If either is missing, no prefix is attached and a warning is logged.
                var faceBlendShapeType = AccessTools.TypeByName("FaceBlendShape");
                var onLate = faceBlendShapeType == null ? null : faceBlendShapeType.GetMethod("OnLateUpdate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (onLate != null)
                {
                    var hFbs = new Harmony("HS2_ZALNEZOSlotCommandServer.fbszombie");
                    hFbs.Patch(onLate, prefix: new HarmonyMethod(typeof(FbsZombieGuardPatch), "Prefix"));
                    Logger.LogInfo("[SlotCmd] 眨眼 zombie 守卫已挂载：已销毁头的 FaceBlendShape.OnLateUpdate 直接跳过");
                }
                else Logger.LogWarning("[SlotCmd] zombie 守卫未挂载：FaceBlendShape/OnLateUpdate 反射未找到（守卫失效不会导致崩溃，仅失去保护）");
            }
            catch (Exception ex) { Logger.LogWarning("[SlotCmd] zombie 守卫挂载失败: " + ex.Message); }
            // 调色面板扩展（ColorPanelPlus）：补丁总是挂上，开关控制扩展控件显示
            try
            {
                // The bound Enabled entry is handed to ColorPanelPlus.Init; per the text, the
                // patches go on either way and the entry only shows or hides the extra controls.
                ColorPanelPlus.Init(Config.Bind("ColorPanel", "Enabled", true,
                    "捏人调色面板扩展控件：true=显示滑条数值框切换、HSV/RGB 模式切换与色盘按钮；false=隐藏这些控件"));
            }
            catch (Exception ex) { Logger.LogWarning("[SlotCmd] 调色面板扩展挂载失败: " + ex.Message); }
            _bgAuto.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            _bgColor.SettingChanged += (a, b) => ReapplyBgIfInMaker();
            _bgDust.SettingChanged += (a, b) =>
            {
                _bgDustState = _bgDust.Value;
                ReapplyBgIfInMaker();
            };
            Logger.LogInfo("[SlotCmd] 配置文件: " + Config.ConfigFilePath);
            DisableConsoleQuickEdit();
            // StartServer has no try around it, so an exception from HttpListener.Start ends Awake
            // before LibraryDragHook.Install runs.
            StartServer();
            LibraryDragHook.Install();
            Logger.LogInfo($"[SlotCmd] v{Ver} | library drag: Harmony prefix on original DragAndDrop | http://127.0.0.1:{_port.Value}/");
        }

        // ───────── 控制台窗口 QuickEdit(快速编辑) 自动关闭 ─────────
        static void DisableConsoleQuickEdit()
        {
            try
            {
                // The method returns quietly when no console handle is available or when
                // GetConsoleMode fails. Only the mode bits named below change.
                var h = GetStdHandle(-10);
                if (h == System.IntPtr.Zero || h == new System.IntPtr(-1)) return;
                uint mode;
                if (!GetConsoleMode(h, out mode)) return;
                // 清 ENABLE_QUICK_EDIT_MODE(0x40)，置 ENABLE_EXTENDED_FLAGS(0x80)
                SetConsoleMode(h, (mode & ~0x40u) | 0x80u);
                Log("[SlotCmd] 控制台 QuickEdit 已关闭（防误点选暂停输出卡渲染）");
            }
            catch (System.Exception ex) { LogWarn("[SlotCmd] 关 QuickEdit 失败（非 Windows 控制台，忽略）: " + ex.Message); }
        }

        internal static void Log(string msg)
        {
            // Both log helpers do nothing while _instance is null, which is before Awake and after
            // OnDestroy. Being static, they are called from the listener and pool threads too.
            if (_instance != null) _instance.Logger.LogInfo(msg);
        }

        internal static void LogWarn(string msg)
        {
            if (_instance != null) _instance.Logger.LogWarning(msg);
        }

        /// <summary>拖拽主流程回显：写日志并在画面上方闪一行提示。ok=false 时以 FAILED 记警告。</summary>
        internal static void NotifyDrag(bool ok, string msg)
        {
            // Both outcomes show the toast; they differ only in log level and in the FAILED
            // prefix.
            if (ok)
            {
                Log("[SlotCmd] drag: " + msg);
                if (_instance != null) _instance.ShowDragToast(msg);
            }
            else
            {
                LogWarn("[SlotCmd] drag FAILED: " + msg);
                if (_instance != null) _instance.ShowDragToast(msg);
            }
        }

        internal void ShowDragToast(string msg)
        {
            _dragToast = msg;
            // The toast lasts 6 seconds of unscaled time, so Time.timeScale does not shorten or
            // pause it.
            _dragToastUntil = Time.unscaledTime + 6f;
        }

        void OnGUI()
        {
            // While the toast is active, each GUI pass draws a translucent black bar and then a
            // white 18-pt label. GUI.color is reset to white first so the text is not darkened.
            if (string.IsNullOrEmpty(_dragToast) || Time.unscaledTime > _dragToastUntil) return;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(new Rect(10f, 10f, 1300f, 46f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle st = new GUIStyle(GUI.skin.label);
            st.fontSize = 18;
            GUI.Label(new Rect(20f, 16f, 1280f, 36f), _dragToast, st);
        }

        void OnDestroy()
        {
            _instance = null;
            // _running is cleared first. Abort and Close then make the blocking GetContext throw,
            // and Loop returns from its catch.
            _running = false;
            try { _listener?.Abort(); } catch { }
            try { _listener?.Close(); } catch { }
        }

        // ───────── 主线程：帧时统计 / 场景切换 / 背景跟随 / 渲染回收 / 任务队列 ─────────
        void Update()
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            // Exponential average with weight 0.1. Example: average 16 ms and a 26 ms frame gives
            // 16 + (26 − 16) × 0.1 = 17 ms.
            _fpsEmaMs += (frameMs - _fpsEmaMs) * 0.1f;
            _winFrames++;
            _winTime += Time.unscaledDeltaTime;
            if (frameMs > _winMaxMs) _winMaxMs = frameMs;
            // One-second window. Example: 60 frames in 1.002 s gives about 59.9 FPS and about 16.7
            // ms on average, plus the window's worst frame. Then the counters reset.
            if (_winTime >= 1f)
            {
                _lastFps = _winFrames / _winTime;
                _lastAvgMs = _winTime / _winFrames * 1000f;
                _lastMaxMs = _winMaxMs;
                _winFrames = 0;
                _winTime = 0f;
                _winMaxMs = 0f;
            }
            LibraryDragHook.InstallTick();
            AnimTick();
            Scene scene = SceneManager.GetActiveScene();
            // A scene change is detected by name. The maker counts as entered when the name starts
            // with "Custom" or a CharaCustom object exists, and automatic background setup starts
            // only when BgAuto is on.
            if (scene.name != _lastSceneName)
            {
                _lastSceneName = scene.name;
                bool inMaker = scene.name.StartsWith("Custom") || GameObject.Find("CharaCustom") != null;
                if (inMaker && _bgAuto != null && _bgAuto.Value) StartCoroutine(AutoBgCo());
            }
            // The native background is polled at most once a second, and only while auto, follow
            // and _fixedBgActive are all true.
            if (_bgAuto != null && _bgAuto.Value && _bgFollow != null && _bgFollow.Value && _fixedBgActive && Time.unscaledTime >= _bgPollNext)
            {
                _bgPollNext = Time.unscaledTime + 1f;
                PollNativeBgChange();
            }
            // Every 30 s, render jobs older than 2 minutes are dropped, as are finished ones older
            // than 1 minute. ConcurrentDictionary allows TryRemove during enumeration.
            if (Time.unscaledTime >= _renderGcNext)
            {
                _renderGcNext = Time.unscaledTime + 30f;
                foreach (KeyValuePair<string, RenderJob> kv in _renders)
                {
                    double ageMin = kv.Value.Age.Elapsed.TotalMinutes;
                    if (ageMin > 2d || kv.Value.Done.IsSet && ageMin > 1d)
                    {
                        RenderJob removed;
                        _renders.TryRemove(kv.Key, out removed);
                    }
                }
            }
            Job job;
            // The whole queue is drained each frame. Fire jobs only run, with errors logged and no
            // task completed. Jobs past their deadline are cancelled without running. All others
            // run Work here on the main thread.
            while (_jobs.TryDequeue(out job))
            {
                if (job.Fire != null)
                {
                    try { job.Fire(); }
                    catch (Exception ex) { LogWarn("[SlotCmd] render 点火异常: " + ex.Message); }
                }
                else if (DateTime.UtcNow > job.Deadline)
                {
                    job.Tcs.TrySetCanceled();
                }
                else
                {
                    string result = null;
                    Exception error = null;
                    try { result = job.Work(); }
                    catch (Exception ex) { error = ex; }
                    // A PNG that Work left in _pendingPng is attached to this job and cleared, so
                    // the next job cannot pick it up. This happens only when the job has no Bin
                    // yet.
                    if (job.Bin == null && _pendingPng != null)
                    {
                        job.Bin = _pendingPng;
                        _pendingPng = null;
                    }
                    if (error != null) job.Tcs.TrySetException(error);
                    else job.Tcs.TrySetResult(result ?? "{}");
                }
            }
        }

        void StartServer()
        {
            _listener = new HttpListener();
            // Only the loopback prefix is registered. The thread is a background thread so it
            // never keeps the process alive.
            _listener.Prefixes.Add($"http://127.0.0.1:{_port.Value}/");
            _listener.Start();
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        void Loop()
        {
            while (_running)
            {
                HttpListenerContext ctx;
                // GetContext blocks. Any exception from it, including one raised after the
                // listener is aborted or closed in OnDestroy, ends the loop.
                try { ctx = _listener.GetContext(); }
                catch { return; }
                if (ctx == null) continue;
                // Each request runs on the thread pool so that a slow handler does not hold up the
                // next accept.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(ctx); }
                    catch (Exception ex)
                    {
                        // A handler exception is logged with the method and path and answered with
                        // a 500 JSON error. If writing the reply also fails, that failure is
                        // swallowed.
                        try
                        {
                            LogWarn("[SlotCmd] http: 处理异常 " + ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + "\n" + FullError(ex));
                            SafeWrite(ctx, 500, Json.Err(FullError(ex)));
                        }
                        catch { }
                    }
                });
            }
        }

        // ───────── 姿势动画 ─────────
        /// <summary>反射取 animBody（属性或字段）并设置其 speed。</summary>
        static void SetBodyAnimatorSpeed(ChaControl cha0, float speed)
        {
            object anim = null;
            // animBody is looked up as a public property first and then as a public field. If
            // neither yields an object, or the object has no speed property, nothing happens.
            PropertyInfo prop = cha0.GetType().GetProperty("animBody");
            if (prop != null) anim = prop.GetValue(cha0, null);
            if (anim == null)
            {
                FieldInfo field = cha0.GetType().GetField("animBody");
                if (field != null) anim = field.GetValue(cha0);
            }
            if (anim == null) return;
            PropertyInfo speedProp = anim.GetType().GetProperty("speed");
            if (speedProp != null) speedProp.SetValue(anim, speed, null);
        }

        /// <summary>优先走捏人界面的 playPoseAnime；失败或不在捏人时直接停/启 animBody。</summary>
        static void SetPosePaused(ChaControl cha0, bool paused, CustomBase customBase)
        {
            // When customBase exists, playPoseAnime is set and the method returns. If that setter
            // throws, it falls back to animator speed 0 or 1.
            if (customBase != null)
            {
                try
                {
                    customBase.playPoseAnime = !paused;
                    return;
                }
                catch { }
            }
            SetBodyAnimatorSpeed(cha0, paused ? 0f : 1f);
        }

        static void StashMannequinQp(Dictionary<string, string> qp)
        {
            // Only these keys are copied. _mannequinQp is replaced only when at least one is
            // present, so a request without any of them keeps the earlier snapshot.
            string[] keys = { "mannequin", "skin", "sgloss", "smetallic", "nip", "lip", "posepause", "pushup" };
            var snapshot = new Dictionary<string, string>();
            foreach (string key in keys)
                if (qp.ContainsKey(key)) snapshot[key] = qp[key];
            if (snapshot.Count > 0)
            {
                _mannequinQp = snapshot;
                Log("[校光] 人台参数已快照（apply 后将重打）: " + string.Join("&", snapshot.Select(kv => kv.Key + "=" + kv.Value)));
            }
        }
    }
}
