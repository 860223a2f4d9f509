/*
 * Applies a card file to a live character. The file holds a marker-framed map and an optionally
 * XOR-encoded data envelope, and Apply dispatches on the map's "t" type to write clothes,
 * accessories, hair, face/body items, patterns or accessory sets. Each of these paths first
 * translates card ids through SideloaderUar.ResolveId, then checks the result against the game's
 * category lists with ItemPrecheck. Only then does it write the character's coordinate or custom
 * data and call the native Change methods. FinishApply then commits the coordinate and refreshes
 * customization panels when a CustomBase was supplied. Clothes, accessory, hair and set cards then
 * replay overlay and MaterialEditor data from a "pl" list, taking image bytes from an optional
 * texture pool file. The overlay type lookup, the lstCtrl property and decoded ME textures are
 * cached in static fields that persist between calls.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using AIChara;
using CharaCustom;

namespace HS2_ZALNEZOSlotCommandServer
{
    internal static class LibraryCard
    {
        /// <summary>
        /// Holds the overlay controller type found by reflection, or null if no loaded assembly
        /// defines it. Together with _kcoProbed it makes the assembly scan run only once, and a
        /// null result is cached as well.
        /// </summary>
        private static Type _kcoCtrlType;
        private static bool _kcoProbed;
        /// <summary>
        /// Start-of-frame marker searched for by IsLibrary and ReadPayload. Its length is five
        /// bytes, so the 32-bit frame length sits at marker+5 and the frame body starts at
        /// marker+9.
        /// </summary>
        private static readonly byte[] TokSltp = new byte[] { 0x04, 0x53, 0x4C, 0x54, 0x50 };
        /// <summary>
        /// Repeating key used by DecEnvelope: byte i of an encoded blob is XORed with key byte i
        /// modulo the key length.
        /// </summary>
        private static readonly byte[] XorKey = Encoding.ASCII.GetBytes("XOR_KEY_PLACEHOLDER");
        /// <summary>
        /// Only the "accessory" and "accessory_ext" branches of Apply set this; accessory_set cards
        /// leave it unchanged.
        /// </summary>
        public static int LastAcsSlot = -1;      // 最近一次走饰品路径的槽位，供诊断用

        /// <summary>
        /// Only checks that the marker appears somewhere in the bytes. The frame length and
        /// signature are validated later in ReadPayload, so a file can pass here and still throw on
        /// Apply.
        /// </summary>
        public static bool IsLibrary(byte[] bytes) { return bytes != null && IndexOf(bytes, TokSltp) >= 0; }

        /// <summary>
        /// The flag is set before the scan, so any later call skips the search even when no type
        /// was found. An assembly loaded after the first probe is therefore never seen. The first
        /// assembly in load order that defines the type wins.
        /// </summary>
        private static void ProbeKco()
        {
            if (!_kcoProbed)
            {
                _kcoProbed = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    _kcoCtrlType = asm.GetType("KoiClothesOverlayX.KoiClothesOverlayController");
                    if (_kcoCtrlType != null) break;
                }
            }
        }

        // === KCOX 支持：清空本槽旧遮盖 ===
        internal static void ClearKcoxSlot(ChaControl cha, string id)
        {
            ProbeKco();
            if (_kcoCtrlType == null) { return; }
            Component ctrl = cha.GetComponent(_kcoCtrlType);
            if (ctrl == null) { return; }
            MethodInfo getM = _kcoCtrlType.GetMethod("GetOverlayTex");
            MethodInfo refM = _kcoCtrlType.GetMethod("RefreshTexture");
            if (getM == null || refM == null) { return; }
            object obj = getM.Invoke(ctrl, new object[] { id, false });
            if (obj == null) { return; } // 槽位为空 → 无需清理
            SetMember(obj, "TextureBytes", new byte[0]);
            SetMember(obj, "Override", false);
            refM.Invoke(ctrl, new object[] { id });
            Plugin.Log("[SlotCmd] KCOX 本槽旧遮盖已清理: " + id);
        }

        // 成员可能是属性或字段 → 两者都试
        private static void SetMember(object obj, string name, object value)
        {
            Type t = obj.GetType();
            PropertyInfo p = t.GetProperty(name);
            if (p != null && p.CanWrite) { p.SetValue(obj, value, null); return; }
            FieldInfo f = t.GetField(name);
            if (f != null) { f.SetValue(obj, value); }
        }

        // sub: { coordinate: { 槽位id(string): [贴图字节或池键, Override, BlendingMode] } }
        internal static int ApplyKcoxRuntime(ChaControl cha, System.Collections.IDictionary sub, System.Collections.IDictionary texPool)
        {
            ProbeKco();
            if (_kcoCtrlType == null) { Plugin.Log("[SlotCmd] OverlayMods 未安装，KCOX 跳过"); return 0; }
            Component ctrl = cha.GetComponent(_kcoCtrlType);
            if (ctrl == null) { Plugin.Log("[SlotCmd] KCOX 控制器缺失"); return 0; }
            MethodInfo getM = _kcoCtrlType.GetMethod("GetOverlayTex");
            MethodInfo refM = _kcoCtrlType.GetMethod("RefreshTexture");
            if (getM == null || refM == null) { Plugin.Log("[SlotCmd] KCOX API 缺失"); return 0; }
            int n = 0;
            foreach (System.Collections.DictionaryEntry e in sub)
            {
                System.Collections.IDictionary coord = e.Value as System.Collections.IDictionary;
                if (coord == null) { Plugin.Log("[SlotCmd] KCOX 跳过非法 coordinate=" + e.Key?.ToString()); continue; }
                foreach (System.Collections.DictionaryEntry inner in coord)
                {
                    string id = inner.Key as string;
                    List<object> arr = inner.Value as List<object>;
                    // Each entry must be a list of at least three items: texture (bytes or a pool
                    // key), Override flag and blending mode.
                    if (id == null || arr == null || arr.Count < 3) { Plugin.Log("[SlotCmd] KCOX 跳过非法 id/tex: " + id); continue; }
                    byte[] tex = arr[0] as byte[];
                    if (tex == null)
                    {
                        // 贴图可能是池键(字符串)，需查贴图池还原字节
                        string texKey = arr[0] as string;
                        if (texKey != null && texPool != null)
                        {
                            // Pool keys resolve only through the pool's "KCOX" sub-map. If texPool
                            // is null or the key is missing, tex stays null and the entry is
                            // skipped below.
                            System.Collections.IDictionary kt = texPool["KCOX"] as System.Collections.IDictionary;
                            if (kt != null && kt.Contains(texKey)) tex = kt[texKey] as byte[];
                        }
                    }
                    if (tex == null) { Plugin.Log("[SlotCmd] KCOX 跳过贴图为空: " + id + " tex0=" + (arr[0] == null ? "null" : arr[0].GetType().Name)); continue; }
                    // Byte arrays shorter than 8 are rejected before anything is written to the
                    // controller.
                    if (tex.Length < 8) { Plugin.Log("[SlotCmd] KCOX 跳过贴图字节异常: " + id + " len=" + tex.Length); continue; }
                    // Override counts as true only for a real boolean true. The blend value
                    // accepts any convertible number and treats null as 0, but a non-numeric value
                    // throws and aborts the remaining entries.
                    bool over = arr[1] is bool ? (bool)arr[1] : false;
                    int blend = Convert.ToInt32(arr[2] ?? 0);
                    object ov = getM.Invoke(ctrl, new object[] { id, true });
                    if (ov == null) { Plugin.Log("[SlotCmd] KCOX 跳过 GetOverlayTex 空: " + id); continue; }
                    SetMember(ov, "TextureBytes", tex);
                    SetMember(ov, "Override", over);
                    PropertyInfo bp = ov.GetType().GetProperty("BlendingMode");
                    // The integer is mapped onto whatever enum type the BlendingMode property
                    // declares, e.g. blend 2 becomes that enum's member with value 2. If the
                    // property does not exist, the blend value is dropped.
                    if (bp != null) SetMember(ov, "BlendingMode", Enum.ToObject(bp.PropertyType, blend));
                    // RefreshTexture runs per slot, after all three members are set, so each slot
                    // is redrawn with its final settings.
                    refM.Invoke(ctrl, new object[] { id });
                    Plugin.Log("[SlotCmd] KCOX 已应用: " + id + " (" + tex.Length + "B override=" + over + " blend=" + blend + ")");
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Reads the whole file and logs the before-state. When refreshUI is set it requires the
        /// customization scene, and throws before parsing if there is none. It then decodes the
        /// payload and runs the branch for the card type, returning a status string. slotToken is
        /// used only by the flat face/body item layout.
        /// </summary>
        public static string Apply(ChaControl cha, string path, bool refreshUI, string slotToken = null)
        {
            byte[] bytes = File.ReadAllBytes(path);
            Plugin.Log("[SlotCmd] ┌─ 库卡应用: " + Path.GetFileName(path) + " (render=" + (!refreshUI) + ") 角色=" + cha.fileParam.fullname);
            Plugin.Log("[SlotCmd] │ 前状态: " + StateSnap(cha));
            CustomBase cb = null;
            if (refreshUI)
            {
                cb = CustomBase.Instance;
                if (cb == null) { throw new Exception("当前不在捏人界面，无法刷新 UI"); }
            }
            Dictionary<string, object> env = ReadPayload(bytes);
            // A missing "t" gives an empty string, which falls to the default branch and throws. A
            // missing "d" key throws from the dictionary indexer.
            string type = env["t"] as string ?? "";
            object data = DecEnvelope(env["d"]);
            string dguid = null;
            Dictionary<string, object> dataMap = data as Dictionary<string, object>;
            object pv;
            // The guid found here is used only for the log line. Set cards have no top-level part,
            // so the lookup falls back to the data map itself.
            if (dataMap != null && dataMap.TryGetValue("part", out pv) && pv is Dictionary<string, object> partMap) dguid = GuidOf(partMap); // 套装卡无顶层 part → 返回 null，不 throw
            else if (dataMap != null) dguid = GuidOf(dataMap);
            Plugin.Log("[SlotCmd] │ 载荷: t=" + type + " keys=" + DumpKeys(data) + " guid=" + (dguid ?? "无") + (dguid == null ? "（无guid则无法UAR翻译）" : ""));

            switch (type)
            {
                case "clothes":
                case "accessory":
                {
                    Dictionary<string, object> d = data as Dictionary<string, object> ?? throw new Exception("库卡件数据损坏");
                    int idx = Convert.ToInt32(Get(d, "index", -1));
                    Dictionary<string, object> p = d["part"] as Dictionary<string, object> ?? throw new Exception("库卡件数据损坏(part)");
                    // In both branches the texture plugin data is replayed only after FinishApply,
                    // i.e. after AssignCoordinate and the panel refresh.
                    if (type == "clothes") { ApplyClothes(cha, idx, p); FinishApply(cha, cb, false); ApplyTexPluginsRuntime(cha, d, path); return "衣服 槽" + idx + " 已应用"; }
                    else { ApplyAccessory(cha, idx, p); LastAcsSlot = idx; FinishApply(cha, cb, true); ApplyTexPluginsRuntime(cha, d, path); return "饰品 槽" + idx + " 已应用"; }
                }
                case "accessory_ext":
                {
                    Dictionary<string, object> d = data as Dictionary<string, object> ?? throw new Exception("扩展饰品卡数据损坏");
                    int slot = Convert.ToInt32(Get(d, "slot", -1));
                    Dictionary<string, object> p = d["data"] as Dictionary<string, object> ?? throw new Exception("扩展饰品卡数据损坏(data)");
                    // Slots 0–19 are the native accessory array, so an extended card must name
                    // slot 20 or above. This branch does not replay texture plugin data.
                    if (slot < 20) throw new Exception("扩展饰品卡槽位损坏: " + slot);
                    ApplyAccessory(cha, slot, p);
                    LastAcsSlot = slot;
                    FinishApply(cha, cb, true);
                    return "扩展饰品 槽" + slot + " 已应用";
                }
                case "hair":
                {
                    Dictionary<string, object> hd = data as Dictionary<string, object> ?? throw new Exception("发型卡数据损坏");
                    ApplyHair(cha, hd);
                    FinishApply(cha, cb, false);
                    ApplyTexPluginsRuntime(cha, hd, path);
                    return "发型已应用";
                }
                case "hair_part":
                {
                    Dictionary<string, object> hp = data as Dictionary<string, object> ?? throw new Exception("发型单件卡数据损坏");
                    int part = Convert.ToInt32(Get(hp, "index", -1));
                    Dictionary<string, object> pd = hp["part"] as Dictionary<string, object> ?? throw new Exception("发型单件卡数据损坏(part)");
                    // Hair has four parts, indexed 0 to 3; any other index is rejected before the
                    // character is touched.
                    if (part < 0 || part > 3) throw new Exception("发型单件卡件位损坏: " + part);
                    ApplyHairPart(cha, part, pd);
                    FinishApply(cha, cb, false);
                    ApplyTexPluginsRuntime(cha, hp, path);
                    return "发型件" + part + " 已应用";
                }
                case "face":
                case "body":
                {
                    Dictionary<string, object> o = data as Dictionary<string, object> ?? throw new Exception("面部/身体卡数据损坏");
                    // There are two payload layouts. A flat map with "type" and "id" goes to
                    // ApplyFaceItem, which honours slotToken. Otherwise a map with "categoryNo"
                    // and "part" goes through ApplyFaceBody's field map.
                    if (o.ContainsKey("id") && o.ContainsKey("type"))
                        ApplyFaceItem(cha, Convert.ToInt32(Get(o, "type", -1)), Convert.ToInt32(Get(o, "id", -1)), slotToken);
                    else
                        ApplyFaceBody(cha, o);
                    FinishApply(cha, cb, false);
                    return "面部/身体已应用";
                }
                case "pattern":
                {
                    Dictionary<string, object> d = data as Dictionary<string, object> ?? throw new Exception("图案卡数据损坏");
                    int id = Convert.ToInt32(Get(d, "id", -1));
                    if (id < 0) throw new Exception("图案卡 id 损坏: " + id);
                    // The pattern id is written into all three color entries of each clothes slot
                    // whose id is above 0. For example, with top and skirt worn, applied ends at
                    // 2.
                    var cl = cha.nowCoordinate.clothes; int applied = 0; // 8 个服装槽
                    for (int s = 0; s < 8; s++)
                    {
                        if (cl.parts[s].id <= 0) continue;
                        for (int c = 0; c < 3; c++) cl.parts[s].colorInfo[c].pattern = id;
                        cha.ChangeCustomClothes(s, false, true, true, true);
                        applied++;
                    }
                    FinishApply(cha, cb, false);
                    return applied > 0 ? "图案 " + id + " → " + applied + " 件在穿服装的 3 色槽" : "无在穿女装，图案未应用";
                }
                case "meshptn":
                {
                    Dictionary<string, object> d = data as Dictionary<string, object> ?? throw new Exception("纹理卡数据损坏");
                    int id = Convert.ToInt32(Get(d, "id", -1));
                    if (id < 0) throw new Exception("纹理卡 id 损坏: " + id);
                    int applied = 0;
                    // Sets the hair mesh type on each of the four parts that currently has an id
                    // above 0, then rebuilds that part's mesh setting.
                    for (int pi = 0; pi < 4; pi++)
                    {
                        var part = cha.chaFile.custom.hair.parts[pi];
                        if (part.id <= 0) continue;
                        part.meshType = id;
                        cha.ChangeSettingHairMeshType(pi);
                        applied++;
                    }
                    FinishApply(cha, cb, false);
                    return applied > 0 ? "发纹理 " + id + " → " + applied + " 个件位" : "无在穿发件，纹理未应用";
                }
                case "accessory_set":
                {
                    Dictionary<string, object> sd = data as Dictionary<string, object> ?? throw new Exception("套装卡数据损坏");
                    List<object> vanilla = (sd.TryGetValue("vanilla", out object va) ? va as List<object> : null);
                    // A missing "extended" key gives an empty map. A present value that is not a
                    // map becomes null here and is replaced with an empty map on the next line.
                    Dictionary<string, object> ext = (sd.TryGetValue("extended", out object ex) ? ex as Dictionary<string, object> : new Dictionary<string, object>());
                    ApplyAccSet(cha, vanilla, ext ?? new Dictionary<string, object>());
                    FinishApply(cha, cb, true);
                    ApplyTexPluginsRuntime(cha, sd, path);
                    return "饰品套装已应用";
                }
                default: throw new Exception("未知库卡类型: " + type);
            }
        }

        /// <summary>
        /// Produces a one-line log snapshot: the clothes ids, each accessory as type:id, up to four
        /// hair ids, and the sex value. Example: "衣服[0,5,...] 饰品[350:0,...] 发型[3,0,0,0] sex=1".
        /// </summary>
        private static string StateSnap(ChaControl cha)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("衣服[");
            for (int i = 0; i < cha.nowCoordinate.clothes.parts.Length; i++) { if (i > 0) sb.Append(','); sb.Append(cha.nowCoordinate.clothes.parts[i].id); }
            sb.Append("] 饰品[");
            for (int i = 0; i < cha.nowCoordinate.accessory.parts.Length; i++) { if (i > 0) sb.Append(','); var a = cha.nowCoordinate.accessory.parts[i]; sb.Append(a.type + ":" + a.id); }
            sb.Append("] 发型[");
            for (int i = 0; i < 4 && i < cha.chaFile.custom.hair.parts.Length; i++) { if (i > 0) sb.Append(','); sb.Append(cha.chaFile.custom.hair.parts[i].id); }
            sb.Append("] sex=").Append(cha.sex);
            return sb.ToString();
        }
        /// <summary>
        /// Log helper: a map prints its keys, a list prints its count, anything else prints its
        /// type name or "null".
        /// </summary>
        private static string DumpKeys(object d)
        {
            Dictionary<string, object> dd = d as Dictionary<string, object>;
            if (dd != null) return "{" + string.Join(",", dd.Keys) + "}";
            List<object> ll = d as List<object>;
            if (ll != null) return "[list×" + ll.Count + "]";
            return d == null ? "null" : d.GetType().Name;
        }

        /// <summary>
        /// Commits the edited coordinate with AssignCoordinate before any UI refresh. cb is null in
        /// render mode, so panels are skipped there but the after-state is still logged.
        /// </summary>
        private static void FinishApply(ChaControl cha, CustomBase cb, bool accessory)
        {
            cha.AssignCoordinate();
            Plugin.Log("[SlotCmd] │ AssignCoordinate 完成");
            if (cb != null) RefreshUiPanels(cb, accessory);
            Plugin.Log("[SlotCmd] └─ 后状态: " + StateSnap(cha));
        }

        // 刷新对应页：服装/发型页=清单；饰品页=饰品槽显示。
        private static void RefreshUiPanels(CustomBase cb, bool accessory)
        {
            if (accessory) { cb.ChangeAcsSlotName(-1); cb.forceUpdateAcsList = true; }
            cb.updateCustomUI = true;
            try { cb.SetUpdateToggleSetting(); } catch { }
            try
            {
                if (accessory) {
                    foreach (CvsA_Slot a in UnityEngine.Object.FindObjectsOfType<CvsA_Slot>()) { try { a.UpdateAcsList(-1); a.UpdateCustomUI(); } catch { } }
                } else {
                    foreach (CvsH_Hair h in UnityEngine.Object.FindObjectsOfType<CvsH_Hair>()) { try { h.UpdateHairList(); h.UpdateCustomUI(); } catch { } }
                    foreach (CvsC_Clothes c in UnityEngine.Object.FindObjectsOfType<CvsC_Clothes>()) { try { c.UpdateClothesList(); c.UpdateCustomUI(); } catch { } }
                }
            }
            catch (Exception e) { Plugin.LogWarn("[SlotCmd] 窗口刷新调用失败: " + e.Message); }
        }

        // 渲染隔离：演示单个发件时，清空前发与保留件位之外的发件位。
        public static void IsolateHairParts(ChaControl cha, int keepPart)
        {
            for (int i = 1; i < 4; i++)          // 0=前发永远保留
            {
                if (i == keepPart) continue;
                if (cha.chaFile.custom.hair.parts[i].id != 0)
                {
                    Plugin.Log("[SlotCmd] │ 渲染隔离: 清空发件位 " + i);
                    cha.ChangeHair(i, 0, false);
                }
            }
        }

        /// <summary>
        /// Returns true with the card's index only for "hair_part" cards. Any other type, and any
        /// read, parse or cast failure, returns false with part -1.
        /// </summary>
        public static bool TryGetHairPart(string path, out int part)
        {
            part = -1;
            try
            {
                Dictionary<string, object> env = ReadPayload(File.ReadAllBytes(path));
                if (env["t"] as string == "hair_part") { part = Convert.ToInt32(((Dictionary<string, object>)DecEnvelope(env["d"]))["index"]); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Re-reads the card only to decide which panels to refresh, then refreshes them. Nothing
        /// happens outside the customization scene.
        /// </summary>
        public static void RefreshUiAfterRender(ChaControl cha, string path)
        {
            CustomBase cb = CustomBase.Instance;
            if (cb == null) return;
            bool accessory;
            try
            {
                Dictionary<string, object> env = ReadPayload(File.ReadAllBytes(path));
                string t = env["t"] as string;
                // Accessory cards refresh the accessory panels, as their apply does; if the card
                // cannot be read, the accessory panels are refreshed.
                accessory = t == "accessory" || t == "accessory_ext" || t == "accessory_set";
            }
            catch { accessory = true; }
            RefreshUiPanels(cb, accessory);
        }

        /// <summary>
        /// Maps a clothes slot to its list category. For sex 1 it is 240 plus the slot, e.g. slot 3
        /// gives 243. Otherwise only slots 0, 1, 4 and 7 map (to 140, 141, 144, 147) and other
        /// slots throw. The category feeds ResolveId and ItemPrecheck.
        /// </summary>
        private static int ClothesCatOf(ChaControl cha, int kind)
        {
            if (cha.sex == 1) return 240 + kind; // 女性: 240 + ClothesKind
            switch (kind)
            {
                case 0: return 140; // 男性上衣
                case 1: return 141; // 男性下装
                case 4: return 144; // 男性手套
                case 7: return 147; // 男性鞋
                default: throw new Exception("男性角色没有此服装槽: kind=" + kind);
            }
        }

        // ══════════════════════════ id 清单预检 ══════════════════════════
        // 换装前查分类注册清单，id 不在清单里就报错，不把不存在的物品交给原生 ChangeXxx。
        private static PropertyInfo _lstCtrlProp;

        /// <summary>
        /// Finds the lstCtrl property once, on ChaControl or ChaInfo, and caches it. It then asks
        /// for the category's dictionary and throws only when that dictionary exists and lacks the
        /// id. A missing property, controller, method or dictionary lets the item through. The
        /// thrown exception is caught by the handler below and rethrown, since it is not an
        /// InvalidOperationException. Its message shows the raw card id whenever translation
        /// changed it.
        /// </summary>
        internal static void ItemPrecheck(ChaControl cha, int cat, int id, int cardId, string guid)
        {
            try
            {
                if (_lstCtrlProp == null)
                {
                    _lstCtrlProp = typeof(ChaControl).GetProperty("lstCtrl", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        ?? typeof(ChaInfo).GetProperty("lstCtrl", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_lstCtrlProp == null) return; // 读不到清单就放行
                }
                object lc = _lstCtrlProp.GetValue(cha, null);
                if (lc == null) return;
                // The overload taking ChaListDefine.CategoryNo is chosen explicitly, and the
                // integer category is cast to that enum when invoking it.
                MethodInfo m = lc.GetType().GetMethod("GetCategoryInfo", new Type[] { typeof(ChaListDefine.CategoryNo) });
                if (m == null) return;
                System.Collections.IDictionary categoryInfo = m.Invoke(lc, new object[] { (ChaListDefine.CategoryNo)cat }) as System.Collections.IDictionary;
                if (categoryInfo == null) return;
                if (categoryInfo.Contains(id)) return; // 清单里有 → 放行
                throw new Exception("物品不存在: 类别" + cat + " id=" + id + (id != cardId ? "（原始id=" + cardId + "，已走Sideloader重编号解析）" : "") + (guid != null ? " guid=" + guid : "") + " —— 该mod未安装或未被Sideloader登记");
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException) return; // 查询中的 InvalidOperationException → 放行
                throw;
            }
        }

        /// <summary>
        /// Returns the "guid" entry only if it is a string; otherwise null.
        /// </summary>
        private static string GuidOf(Dictionary<string, object> p) { return p.TryGetValue("guid", out object g) ? (g as string) : null; }

        // ══════════════════════════ 服装 / 饰品（全字段）══════════════════════════

        private static void ApplyClothes(ChaControl cha, int kind, Dictionary<string, object> p)
        {
            // The steps run in this order: translate the id, precheck it (which throws before
            // anything is written), copy the card fields, overwrite the id with the translated
            // one, then call ChangeClothes. WriteClothes stores the raw card id, which is why
            // dst.id is reassigned after it.
            int srcCat = ClothesCatOf(cha, kind);
            int cid = Convert.ToInt32(Get(p, "id", 0));
            int lid = SideloaderUar.ResolveId(srcCat, cid, GuidOf(p));
            ItemPrecheck(cha, srcCat, lid, cid, GuidOf(p));
            var dst = cha.nowCoordinate.clothes.parts[kind];
            WriteClothes(dst, p);
            dst.id = lid;
            Plugin.Log("[SlotCmd] │ 原生调用: ChangeClothes(kind=" + kind + ", id=" + lid + (lid != cid ? " [UAR:原始" + cid + "]" : "") + ", force=false)");
            cha.ChangeClothes(kind, lid, false);
            // 库卡里没有 colorInfo → 用「出厂默认色」补拍一次（协程等组件加载完再拍）
            if (!p.ContainsKey("colorInfo")) cha.StartCoroutine(ApplyFactoryClothesColors(cha, kind, lid));
        }

        private static void ApplyAccessory(ChaControl cha, int slot, Dictionary<string, object> p)
        {
            // The default type 350 used in this method is also the type that ApplyAccSet writes
            // into emptied slots.
            if (slot >= 20) // 扩展槽：自动补建槽
            {
                Plugin.Log("[SlotCmd] │ 扩展槽路径: slot=" + slot + " type=" + (Get(p, "type", 350)) + " id=" + (Get(p, "id", 0)) + " guid=" + (GuidOf(p) ?? "无"));
                MoreAccessoriesSupport.GrowMaSlots(cha, slot);
            }
            int aId = Convert.ToInt32(Get(p, "id", 0));
            int aType = Convert.ToInt32(Get(p, "type", 350));
            int lid = SideloaderUar.ResolveId(aType, aId, GuidOf(p));
            ItemPrecheck(cha, aType, lid, aId, GuidOf(p));
            // Native slots come from the coordinate's 20-entry array. Higher slots come from
            // MoreAccessoriesSupport, after GrowMaSlots above has made room for them.
            ChaFileAccessory.PartsInfo dst = slot < 20
                ? cha.nowCoordinate.accessory.parts[slot]
                : MoreAccessoriesSupport.GetPartsInfo(cha, slot);
            WriteAcc(dst, p);
            // WriteAcc already copied type and id from the card. These two lines reassert the type
            // and replace the id with the translated value before ChangeAccessory uses them.
            dst.type = aType; // 令载荷里的类型落地
            dst.id = lid; // 写 UAR 翻译后的 id，不是原始 id
            // 载荷没带 parentKey 时，用清单里登记的装配键补上。
            if (string.IsNullOrEmpty(dst.parentKey))
            {
                // The list's Parent key fills the slot only when the card gave no parentKey, and
                // the literal text "null" counts as no key. Any lookup error is swallowed, and an
                // empty key is then passed to ChangeAccessory.
                try
                {
                    ListInfoBase li = cha.lstCtrl.GetListInfo((ChaListDefine.CategoryNo)aType, lid);
                    if (li != null)
                    {
                        string k = li.GetInfo(ChaListDefine.KeyType.Parent);
                        if (!string.IsNullOrEmpty(k) && k != "null") dst.parentKey = k;
                    }
                }
                catch { }
            }
            Plugin.Log("[SlotCmd] │ 原生调用: ChangeAccessory(slot=" + slot + ", type=" + aType + ", id=" + lid + (lid != aId ? " [UAR:原始" + aId + "]" : "") + ", parentKey=" + dst.parentKey + ")");
            cha.ChangeAccessory(slot, aType, lid, dst.parentKey ?? "", false);
            // 无 colorInfo → 补拍默认色
            if (!p.ContainsKey("colorInfo"))
            {
                // This runs after ChangeAccessory, so the default colors are read from whatever
                // component the slot holds after the change. Failures are ignored.
                try { object cmp = slot < 20 ? cha.cmpAccessory[slot] : MoreAccessoriesSupport.GetCmpAccessory(cha, slot); if (cmp != null) Plugin.CopyAccessoryDefaultColors(cmp, dst); } catch { }
            }
            // The color refresh runs whether the colors came from the card or from the component
            // defaults.
            cha.ChangeAccessoryColor(slot);
        }

        /// <summary>
        /// Walks at most four parts, in list order. Parts beyond the list length are left
        /// unchanged, e.g. a two-entry list never touches parts 2 and 3. An entry with id 0 or that
        /// is not a map clears the part if it is occupied. Part pi uses category 300+pi, so part 2
        /// resolves under 302. Colors are written after ChangeHair here.
        /// </summary>
        private static void ApplyHair(ChaControl cha, Dictionary<string, object> hdata)
        {
            List<object> parts = hdata["parts"] as List<object>; if (parts == null) throw new Exception("发型卡: parts 缺失");
            for (int pi = 0; pi < parts.Count && pi < 4; pi++)
            {
                Dictionary<string, object> d = parts[pi] as Dictionary<string, object>; var target = cha.chaFile.custom.hair.parts[pi];
                int id = d != null ? Convert.ToInt32(Get(d, "id", 0)) : 0;
                if (id > 0)
                {
                    int hLid = SideloaderUar.ResolveId(300 + pi, id, d != null ? GuidOf(d) : null);
                    ItemPrecheck(cha, 300 + pi, hLid, id, d != null ? GuidOf(d) : null);
                    Plugin.Log("[SlotCmd] │ 原生调用: ChangeHair(part=" + pi + ", id=" + hLid + (hLid != id ? " [UAR:原始" + id + "]" : "") + ")");
                    cha.ChangeHair(pi, hLid, false);
                    SetColorField(target, "color", d);
                    SetColorField(target, "baseColor", d);
                    SetColorField(target, "topColor", d);
                    SetColorField(target, "underColor", d);
                    SetColorField(target, "specular", d);
                    cha.ChangeSettingHairColor(pi, false, false, true);
                }
                else if (target.id != 0)
                {
                    Plugin.Log("[SlotCmd] │ 原生调用: ChangeHair(part=" + pi + ", id=0) 清空");
                    cha.ChangeHair(pi, 0, false); // 空件 → 清空该件位
                }
            }
        }

        /// <summary>
        /// Only part 1–3 with id 0 clears the slot. Id 0 on part 0 goes through the resolve,
        /// precheck and apply path. Negative ids throw.
        /// </summary>
        private static void ApplyHairPart(ChaControl cha, int part, Dictionary<string, object> pd)
        {
            var target = cha.chaFile.custom.hair.parts[part];
            int id = Convert.ToInt32(Get(pd, "id", 0));
            if (id < 0) throw new Exception("发型单件卡 id 损坏");
            if (id == 0 && part != 0)
            {
                Plugin.Log("[SlotCmd] │ 原生调用: ChangeHair(part=" + part + ", id=0)（该件位=无，清空）");
                cha.ChangeHair(part, 0, false);
            }
            else
            {
                int hLid = SideloaderUar.ResolveId(300 + part, id, GuidOf(pd));
                ItemPrecheck(cha, 300 + part, hLid, id, GuidOf(pd));
                // Unlike ApplyHair, colors are written before ChangeHair. ChangeSettingHairColor
                // then pushes them to the part with all three flags true.
                SetColorField(target, "color", pd);
                SetColorField(target, "baseColor", pd);
                SetColorField(target, "topColor", pd);
                SetColorField(target, "underColor", pd);
                SetColorField(target, "specular", pd);
                Plugin.Log("[SlotCmd] │ 原生调用: ChangeHair(part=" + part + ", id=" + hLid + (hLid != id ? " [UAR:原始" + id + "]" : "") + ")");
                cha.ChangeHair(part, hLid, false);
                if (!pd.ContainsKey("color")) cha.SetHairAcsDefaultColorParameterOnly(part); // 无颜色 → 发饰默认色
                cha.ChangeSettingHairColor(part, true, true, true);
                ApplyHairExtra(cha, part, pd);
            }
        }

        // 发型单件出厂参数全消费：metallic/smoothness/meshType/meshColor/meshLayout/acsColorInfo/dictBundle
        private static void ApplyHairExtra(ChaControl cha, int part, Dictionary<string, object> pd)
        {
            if (pd == null) return;
            var partInfo = cha.chaFile.custom.hair.parts[part];
            try
            {
                { object mv = Get(pd, "metallic", null); if (mv != null) { partInfo.metallic = Convert.ToSingle(mv); cha.ChangeSettingHairMetallic(part); } }
                { object mv = Get(pd, "smoothness", null); if (mv != null) { partInfo.smoothness = Convert.ToSingle(mv); cha.ChangeSettingHairSmoothness(part); } }
                { object mv = Get(pd, "meshType", null); if (mv != null) { partInfo.meshType = Convert.ToInt32(mv); cha.ChangeSettingHairMeshType(part); } }
                { List<object> mc = Get(pd, "meshColor", null) as List<object>; if (mc != null && mc.Count >= 3) { partInfo.meshColor = new Color(Convert.ToSingle(mc[0]), Convert.ToSingle(mc[1]), Convert.ToSingle(mc[2]), mc.Count > 3 ? Convert.ToSingle(mc[3]) : 1f); cha.ChangeSettingHairMeshColor(part); } }
                { List<object> ml = Get(pd, "meshLayout", null) as List<object>; if (ml != null && ml.Count >= 4) { partInfo.meshLayout = new Vector4(Convert.ToSingle(ml[0]), Convert.ToSingle(ml[1]), Convert.ToSingle(ml[2]), Convert.ToSingle(ml[3])); cha.ChangeSettingHairMeshLayout(part); } }
                { List<object> al = Get(pd, "acsColorInfo", null) as List<object>;
                  // Copies at most as many colors as the part has accessory color slots, e.g. five
                  // card entries with two slots gives n=2. Entries without a usable color are
                  // skipped. The refresh still runs whenever n is above 0.
                  if (al != null) { int n = Math.Min(al.Count, partInfo.acsColorInfo.Length); for (int s = 0; s < n; s++) { var dAc = al[s] is Dictionary<string, object> acd ? Get(acd, "color", null) as List<object> : null; if (dAc == null || dAc.Count < 3) continue; partInfo.acsColorInfo[s].color = new Color(Convert.ToSingle(dAc[0]), Convert.ToSingle(dAc[1]), Convert.ToSingle(dAc[2]), dAc.Count > 3 ? Convert.ToSingle(dAc[3]) : 1f); } if (n > 0) cha.ChangeSettingHairAcsColor(part); } }
                { List<object> bd = Get(pd, "dictBundle", null) as List<object>;
                  // Builds at most eight bundles keyed by list index; non-map entries leave a gap
                  // in the keys. noShake is always set false. The part's dictionary is replaced
                  // only when at least one bundle was built.
                  if (bd != null) { var db = new Dictionary<int, ChaFileHair.PartsInfo.BundleInfo>(); for (int bi = 0; bi < bd.Count && bi < 8; bi++) { Dictionary<string, object> dc = bd[bi] as Dictionary<string, object>; if (dc == null) continue; ChaFileHair.PartsInfo.BundleInfo bundle = new ChaFileHair.PartsInfo.BundleInfo(); { List<object> l = Get(dc, "moveRate", null) as List<object>; if (l != null && l.Count >= 3) bundle.moveRate = new Vector3(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]), Convert.ToSingle(l[2])); } { List<object> l = Get(dc, "rotRate", null) as List<object>; if (l != null && l.Count >= 3) bundle.rotRate = new Vector3(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]), Convert.ToSingle(l[2])); } bundle.noShake = false; db[bi] = bundle; } if (db.Count > 0) partInfo.dictBundle = db; } }
            }
            catch (Exception ex) { Plugin.LogWarn("[SlotCmd] applypart: 发型出厂参数消费部分失败（不影响换装）: " + ex.Message); }
        }

        // 面部/身体库卡直装：按分类写入对应字段并调原生 ChangeXxx / CreateXxxTexture。
        // slotToken：313 用 face_paint_0/1、body_paint_0/1；317/318 用 eye_l/eye_r（缺省=双眼）。
        internal static void ApplyFaceItem(ChaControl cha, int cat, int cardId, string slotToken)
        {
            // No guid is passed to ResolveId for this layout. The precheck runs before the switch,
            // so an unsupported category is reported only after the id has passed the list check.
            // Paired categories such as 210 and 110 write the same field.
            if (cardId < 0) throw new Exception("面部/身体卡 id 损坏");
            int lid = SideloaderUar.ResolveId(cat, cardId, null);
            ItemPrecheck(cha, cat, lid, cardId, null);
            var face = cha.chaFile.custom.face; var body = cha.chaFile.custom.body;
            switch (cat)
            {
                // 头型
                case 210: case 110: face.headId = lid; cha.ChangeHead(true); break;
                // 肤色/细节
                case 211: case 111: face.skinId = lid; cha.CreateFaceTexture(); break;
                case 212: case 112: face.detailId = lid; cha.ChangeFaceDetailKind(); break;
                // 胡须 121、眉形 314
                case 121: face.beardId = lid; cha.ChangeBeardKind(); break;
                case 314: face.eyebrowId = lid; cha.ChangeEyebrowKind(); break;
                // 眼 —— 瞳孔 317、睫毛 315、高光 319、黑目 318
                case 317: foreach (int i in SlotEyeIndexes(slotToken)) face.pupil[i].pupilId = lid; cha.ChangeEyesKind(0); cha.ChangeEyesKind(1); break;
                case 315: face.eyelashesId = lid; cha.ChangeEyelashesKind(); break;
                case 319: face.hlId = lid; cha.ChangeEyesKind(0); cha.ChangeEyesKind(1); break;
                case 318: foreach (int i in SlotEyeIndexes(slotToken)) face.pupil[i].blackId = lid; cha.ChangeEyesKind(0); cha.ChangeEyesKind(1); break;
                // 妆容类
                case 316: face.makeup.eyeshadowId = lid; cha.CreateFaceTexture(); break;
                case 320: face.makeup.cheekId = lid; cha.CreateFaceTexture(); break;
                case 322: face.makeup.lipId = lid; cha.CreateFaceTexture(); break;
                case 323: face.moleId = lid; cha.CreateFaceTexture(); break;
                // 彩绘 313（face_paint_0/1、body_paint_0/1）
                case 313:
                {
                    int faceSlot = -1, bodySlot = -1;
                    // A null token means face paint slot 0. Only a face slot rebuilds the face
                    // texture, and only a body slot rebuilds the body texture.
                    if (slotToken == null || slotToken == "face_paint_0") faceSlot = 0;
                    else if (slotToken == "face_paint_1") faceSlot = 1;
                    else if (slotToken == "body_paint_0") bodySlot = 0;
                    else if (slotToken == "body_paint_1") bodySlot = 1;
                    else throw new Exception("313 多槽件需要槽位参数：face_paint_0 / face_paint_1 / body_paint_0 / body_paint_1");
                    if (faceSlot >= 0)
                    {
                        face.makeup.paintInfo[faceSlot].id = lid;
                        cha.CreateFaceTexture();
                    }
                    else
                    {
                        body.paintInfo[bodySlot].id = lid;
                        cha.CreateBodyTexture();
                    }
                    break;
                }
                // 身体类
                case 231: case 131: body.skinId = lid; cha.CreateBodyTexture(); break;
                case 232: case 132: body.detailId = lid; cha.CreateBodyTexture(); break;
                case 233: case 133: body.sunburnId = lid; cha.CreateBodyTexture(); break;
                case 334: body.nipId = lid; cha.ChangeNipKind(); break;
                case 335: body.underhairId = lid; cha.ChangeUnderHairKind(); break;
                default: throw new Exception("分类 " + cat + " 不支持单独应用");
            }
            Plugin.Log("[SlotCmd] │ 原生调用: 库卡直装 cat=" + cat + " id=" + lid + (lid != cardId ? " [UAR:原始" + cardId + "]" : "") + (slotToken != null ? " slot=" + slotToken : ""));
        }

        /// <summary>
        /// Null or "both" selects eyes 0 and 1, "eye_l" selects 0 and "eye_r" selects 1. Any other
        /// token throws before any field is written.
        /// </summary>
        private static int[] SlotEyeIndexes(string slotToken)
        {
            if (slotToken == null || slotToken == "both") return new int[] { 0, 1 };
            if (slotToken == "eye_l") return new int[] { 0 };
            if (slotToken == "eye_r") return new int[] { 1 };
            throw new Exception("眼槽参数只接受 eye_l/eye_r（缺省=双眼）");
        }

        // 饰品套装：扩展槽（>= 20）先补建槽并解析 id；20 个原生槽按序下发（空件=清槽）；
        // 再装扩展槽，最后卸掉套装没提到的扩展槽。
        private static void ApplyAccSet(ChaControl cha, List<object> vanilla, Dictionary<string, object> ext)
        {
            // Every id is translated and prechecked before any slot is changed, although extended
            // slots may already have been grown by then. Translated ids are written back into the
            // payload maps, so the later passes use them.
            Plugin.Log("[SlotCmd] │ 套装: vanilla=" + (vanilla != null ? vanilla.Count : 0) + " ext=" + (ext != null ? ext.Count : 0));
            // 扩展槽先补建槽（20 之后的键）并解析 id
            if (ext != null)
                foreach (KeyValuePair<string, object> kv in ext)
                {
                    int slot;
                    // Keys that do not parse as integers are skipped here and again in the apply
                    // pass below.
                    try { slot = Convert.ToInt32(kv.Key); } catch { continue; }
                    if (slot < 20) continue;
                    Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                    if (p == null || Convert.ToInt32(Get(p, "id", 0)) <= 0) continue;
                    MoreAccessoriesSupport.GrowMaSlots(cha, slot);
                    int eId = Convert.ToInt32(Get(p, "id", 0));
                    int eLid = SideloaderUar.ResolveId(Convert.ToInt32(Get(p, "type", 350)), eId, GuidOf(p));
                    ItemPrecheck(cha, Convert.ToInt32(Get(p, "type", 350)), eLid, eId, GuidOf(p));
                    // ApplyAccessory in the apply pass calls ResolveId again on this already
                    // translated value.
                    p["id"] = eLid;
                }
            // 原生槽 id 先解析并预检
            for (int i = 0; i < 20 && vanilla != null && i < vanilla.Count; i++)
            {
                Dictionary<string, object> p = vanilla[i] as Dictionary<string, object>;
                if (p == null || Convert.ToInt32(Get(p, "id", 0)) <= 0) continue;
                int vId = Convert.ToInt32(Get(p, "id", 0));
                int vType = Convert.ToInt32(Get(p, "type", 350));
                int lid = SideloaderUar.ResolveId(vType, vId, GuidOf(p));
                ItemPrecheck(cha, vType, lid, vId, GuidOf(p));
                p["id"] = lid;
            }
            // 20 个原生槽按序下发（空件=清槽）
            for (int i = 0; i < 20; i++)
            {
                // Slots beyond the list, and entries with id 0 or below, become type 350 with id
                // 0. Their old parentKey is left in place and passed to ChangeAccessory.
                Dictionary<string, object> p = (vanilla != null && i < vanilla.Count) ? vanilla[i] as Dictionary<string, object> : null;
                var dst = cha.nowCoordinate.accessory.parts[i];
                if (p != null && Convert.ToInt32(Get(p, "id", 0)) > 0) WriteAcc(dst, p);
                else { dst.type = 350; dst.id = 0; }
                cha.ChangeAccessory(i, dst.type, dst.id, dst.parentKey ?? "", false);
                // The color refresh runs only for slots that ended up with an item.
                if (dst.id > 0) cha.ChangeAccessoryColor(i);
            }
            // 扩展槽填装
            if (ext != null)
                foreach (KeyValuePair<string, object> kv in ext)
                {
                    int slot;
                    try { slot = Convert.ToInt32(kv.Key); } catch { continue; }
                    if (slot < 20) continue;
                    Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                    if (p == null) continue;
                    ApplyAccessory(cha, slot, p); // 走与单饰品一致的原生路
                }
            // 套装没提到的扩展槽必须卸干净，否则上一套留下的会叠在一起
            if (MoreAccessoriesSupport.Available)
            {
                int cap = MoreAccessoriesSupport.AccCapacity(cha);
                // Empties every extended slot from 20 up to the current capacity whose number is
                // not a key in the set. The key is matched as decimal text, e.g. slot 21 matches
                // "21". Per-slot errors are ignored.
                for (int slot = 20; slot < cap; slot++)
                {
                    if (ext != null && ext.ContainsKey(slot.ToString())) continue;
                    try
                    {
                        ChaFileAccessory.PartsInfo dst = MoreAccessoriesSupport.GetPartsInfo(cha, slot);
                        if (dst.id != 0) { dst.type = 350; dst.id = 0; cha.ChangeAccessory(slot, 350, 0, "", false); }
                    }
                    catch { }
                }
            }
        }

        // 库卡有 colorInfo 就用库卡的；没有 → 换装后补拍这件的出厂默认色，不沿用上一件残留的颜色。
        private static System.Collections.IEnumerator ApplyFactoryClothesColors(ChaControl cha, int kind, int id)
        {
            // Waits one frame, then polls for up to about two seconds of frame time until both
            // clothes objects for the slot exist. It resets the default setting and re-applies the
            // clothes with force true even if the wait timed out.
            yield return null; // 让换装先走完一帧
            float waited = 0f;
            while ((cha.cmpClothes[kind] == null || cha.objClothes[kind] == null) && waited < 2f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            cha.SetClothesDefaultSetting(kind);
            cha.ChangeClothes(kind, id, true);
        }

        private static void WriteClothes(ChaFileClothes.PartsInfo dst, Dictionary<string, object> p)
        {
            // Only keys present in the card overwrite the slot, so values not given keep whatever
            // the slot held before. Color entries are limited to the slot's colorInfo length, and
            // a missing alpha becomes 1.
            dst.id = Convert.ToInt32(Get(p, "id", 0));
            List<object> ci = (p.TryGetValue("colorInfo", out object cio)) ? cio as List<object> : null;
            if (ci != null)
            {
                for (int c = 0; c < ci.Count && c < dst.colorInfo.Length; c++)
                {
                    Dictionary<string, object> cd = ci[c] as Dictionary<string, object>; if (cd == null) continue;
                    var t = dst.colorInfo[c];
                    if (cd.TryGetValue("baseColor", out object bcv) && bcv is List<object> bc && bc.Count >= 3)
                        t.baseColor = new Color(Fl(bc[0]), Fl(bc[1]), Fl(bc[2]), bc.Count > 3 ? Fl(bc[3]) : 1f);
                    if (cd.TryGetValue("glossPower", out object gv)) t.glossPower = Fl(gv);
                    if (cd.TryGetValue("metallicPower", out object mv)) t.metallicPower = Fl(mv);
                    if (cd.TryGetValue("pattern", out object pv)) t.pattern = Convert.ToInt32(pv);
                    if (cd.TryGetValue("patternColor", out object pcv) && pcv is List<object> pc && pc.Count >= 3)
                        t.patternColor = new Color(Fl(pc[0]), Fl(pc[1]), Fl(pc[2]), pc.Count > 3 ? Fl(pc[3]) : 1f);
                    if (cd.TryGetValue("layout", out object lv) && lv is List<object> ly && ly.Count >= 4)
                        t.layout = new Vector4(Fl(ly[0]), Fl(ly[1]), Fl(ly[2]), Fl(ly[3]));
                    if (cd.TryGetValue("rotation", out object rv)) t.rotation = Fl(rv);
                }
            }
            if (p.TryGetValue("breakRate", out object br)) dst.breakRate = Fl(br);
            List<object> ho = (p.TryGetValue("hideOpt", out object ho2)) ? ho2 as List<object> : null;
            // Copies hide options index by index, up to the shorter of the card list and the
            // slot's array.
            if (ho != null) { for (int h = 0; h < ho.Count && h < dst.hideOpt.Length; h++) dst.hideOpt[h] = Convert.ToBoolean(ho[h]); }
        }

        private static void WriteAcc(ChaFileAccessory.PartsInfo dst, Dictionary<string, object> p)
        {
            // Type, id, parentKey, hide category, hide timing and noShake are always overwritten,
            // with defaults 350, 0, "", 0, 1 and false when absent. Colors change only where
            // given.
            dst.type = Convert.ToInt32(Get(p, "type", 350));
            dst.id = Convert.ToInt32(Get(p, "id", 0));
            dst.parentKey = (p.TryGetValue("parentKey", out object pk) ? pk as string : null) ?? "";
            List<object> am = (p.TryGetValue("addMove", out object amo)) ? amo as List<object> : null;
            if (am != null && am.Count >= 3)
            {
                // Only the third element of addMove is used. Its up to six vectors fill the 2×3
                // array row by row, e.g. a=4 goes to [1,1].
                List<object> am3 = am[2] as List<object>;
                if (am3 != null)
                    for (int a = 0; a < am3.Count && a < 6; a++)
                    {
                        List<object> v = am3[a] as List<object>;
                        if (v != null && v.Count >= 3) dst.addMove[a / 3, a % 3] = new Vector3(Fl(v[0]), Fl(v[1]), Fl(v[2]));
                    }
            }
            List<object> ci = (p.TryGetValue("colorInfo", out object cio)) ? cio as List<object> : null;
            if (ci != null)
            {
                for (int c = 0; c < ci.Count && c < dst.colorInfo.Length; c++)
                {
                    Dictionary<string, object> cd = ci[c] as Dictionary<string, object>; if (cd == null) continue;
                    var t = dst.colorInfo[c];
                    if (cd.TryGetValue("color", out object co) && co is List<object> col && col.Count >= 3)
                        t.color = new Color(Fl(col[0]), Fl(col[1]), Fl(col[2]), col.Count > 3 ? Fl(col[3]) : 1f);
                    if (cd.TryGetValue("glossPower", out object gv)) t.glossPower = Fl(gv);
                    if (cd.TryGetValue("metallicPower", out object mv)) t.metallicPower = Fl(mv);
                    if (cd.TryGetValue("smoothnessPower", out object sv)) t.smoothnessPower = Fl(sv);
                }
            }
            dst.hideCategory = Convert.ToInt32(Get(p, "hideCategory", 0));
            dst.hideTiming = Convert.ToInt32(Get(p, "hideTiming", 1));
            dst.noShake = p.TryGetValue("noShake", out object ns) && Convert.ToBoolean(ns);
        }

        private static void SetColorField(object obj, string field, Dictionary<string, object> pd)
        {
            // A missing value, a non-list or fewer than three channels leaves the member
            // unchanged. A public field is preferred over a property, and any reflection error is
            // swallowed.
            if (!pd.TryGetValue(field, out object cv) || !(cv is List<object> c) || c.Count < 3) return;
            try
            {
                Type t = obj.GetType(); FieldInfo fi = t.GetField(field);
                if (fi != null) { fi.SetValue(obj, new Color(Fl(c[0]), Fl(c[1]), Fl(c[2]), c.Count > 3 ? Fl(c[3]) : 1f)); return; }
                PropertyInfo pi = t.GetProperty(field); if (pi != null) pi.SetValue(obj, new Color(Fl(c[0]), Fl(c[1]), Fl(c[2]), c.Count > 3 ? Fl(c[3]) : 1f), null);
            }
            catch { }
        }

        // 面部/身体：categoryNo → 对应字段名
        private static readonly Dictionary<int, string> FaceApplyMap = new Dictionary<int, string> {
            {210,"headId"},{110,"headId"}, {211,"skinId"},{111,"skinId"}, {212,"detailId"},{112,"detailId"},
            {121,"beardId"}, {314,"eyebrowId"}, {317,"pupilId"}, {315,"eyelashesId"}, {319,"hlId"}, {318,"blackId"},
            {316,"makeup.eyeshadowId"}, {320,"makeup.cheekId"}, {322,"makeup.lipId"}, {323,"moleId"} };
        /// <summary>
        /// A category is looked up in the face map first. skinId and detailId appear in both maps,
        /// so the isFace flag decides which object they write to.
        /// </summary>
        private static readonly Dictionary<int, string> BodyApplyMap = new Dictionary<int, string> {
            {231,"skinId"},{131,"skinId"}, {232,"detailId"},{132,"detailId"}, {233,"sunburnId"},{133,"sunburnId"}, {334,"nipId"}, {335,"underhairId"} };
        private static void ApplyFaceBody(ChaControl cha, Dictionary<string, object> o)
        {
            // A missing categoryNo becomes 0, which is in neither map and throws below. Pupil and
            // black-eye ids here always go to both eyes, unlike ApplyFaceItem's slot token.
            int cat = Convert.ToInt32(Get(o, "categoryNo", 0));
            Dictionary<string, object> p = o["part"] as Dictionary<string, object> ?? throw new Exception("面部/身体卡数据损坏");
            int cardId = Convert.ToInt32(Get(p, "id", 0));
            if (cardId < 0) throw new Exception("面部/身体卡 id 损坏");
            bool isFace = FaceApplyMap.ContainsKey(cat);
            var map = isFace ? FaceApplyMap : BodyApplyMap;
            if (!map.ContainsKey(cat)) throw new Exception("分类 " + cat + " 不支持单独应用（348=衣服纹样槽，走衣服 colorInfo.pattern）");
            int lid = SideloaderUar.ResolveId(cat, cardId, GuidOf(p));
            ItemPrecheck(cha, cat, lid, cardId, GuidOf(p));
            var face = cha.chaFile.custom.face; var body = cha.chaFile.custom.body;
            switch (map[cat])
            {
                case "headId": face.headId = lid; cha.ChangeHead(true); break;
                case "skinId": if (isFace) { face.skinId = lid; cha.CreateFaceTexture(); } else { body.skinId = lid; cha.CreateBodyTexture(); } break;
                case "detailId": if (isFace) { face.detailId = lid; cha.ChangeFaceDetailKind(); } else { body.detailId = lid; cha.CreateBodyTexture(); } break;
                case "eyebrowId": face.eyebrowId = lid; cha.ChangeEyebrowKind(); break;
                case "beardId": face.beardId = lid; cha.ChangeBeardKind(); break;
                case "hlId": face.hlId = lid; cha.ChangeEyesKind(0); cha.ChangeEyesKind(1); break;
                case "blackId": face.pupil[0].blackId = lid; face.pupil[1].blackId = lid; cha.ChangeEyesKind(0); cha.ChangeEyesKind(1); break;
                case "pupilId": face.pupil[0].pupilId = lid; face.pupil[1].pupilId = lid; cha.ChangeEyesKind(0); cha.ChangeEyesKind(1); break;
                case "eyelashesId": face.eyelashesId = lid; cha.ChangeEyelashesKind(); break;
                case "makeup.eyeshadowId": face.makeup.eyeshadowId = lid; cha.CreateFaceTexture(); break;
                case "makeup.cheekId": face.makeup.cheekId = lid; cha.CreateFaceTexture(); break;
                case "makeup.lipId": face.makeup.lipId = lid; cha.CreateFaceTexture(); break;
                case "moleId": face.moleId = lid; cha.CreateFaceTexture(); break;
                case "sunburnId": body.sunburnId = lid; cha.CreateBodyTexture(); break;
                case "nipId": body.nipId = lid; cha.ChangeNipKind(); break;
                case "underhairId": body.underhairId = lid; cha.ChangeUnderHairKind(); break;
            }
            Plugin.Log("[SlotCmd] │ 原生调用: 面部/身体 cat=" + cat + " id=" + lid + (lid != cardId ? " [UAR:原始" + cardId + "]" : "") + " → " + map[cat]);
        }

        // ══════════════════════════ 容器层解析（SLTP）══════════════════════════

        private static Dictionary<string, object> ReadPayload(byte[] b)
        {
            // The first marker match is used. The next four bytes hold the body length in machine
            // byte order. For example, a marker at offset 100 with length 50 means body bytes
            // 109–158, so the file must be at least 159 bytes long. The envelope must carry
            // sig.magic equal to "SLTP", and all errors except InvalidOperationException are
            // rethrown with a parse-failure prefix.
            int p = IndexOf(b, TokSltp); if (p < 0) throw new Exception("非库卡（无 SLTP 标识）");
            try
            {
                int fl = BitConverter.ToInt32(b, p + 5);
                if (fl <= 0 || p + 9 + fl > b.Length) throw new Exception("SLTP 帧长度损坏");
                Dictionary<string, object> env = MiniMp.UnpackMap(Slice(b, p + 9, fl));
                Dictionary<string, object> sig = env.TryGetValue("sig", out object s) ? s as Dictionary<string, object> : null;
                if (sig == null || !"SLTP".Equals(sig["magic"] as string)) throw new Exception("库卡标识校验失败（sig.magic 不符）");
                return env;
            }
            catch (Exception e) when (!(e is InvalidOperationException)) { throw new Exception("SLTP 解析失败: " + e.Message); }
        }

        private static object DecEnvelope(object d)
        {
            Dictionary<string, object> ed = d as Dictionary<string, object>;
            // Decoding happens only when enc is 1 and blob is a byte array. Anything else,
            // including a plain map, is returned as given.
            if (ed != null && Convert.ToInt32(Get(ed, "enc", 0)) == 1 && ed.TryGetValue("blob", out object bo) && bo is byte[] blob)
            {
                byte[] plain = new byte[blob.Length];
                for (int i = 0; i < blob.Length; i++) plain[i] = (byte)(blob[i] ^ XorKey[i % XorKey.Length]);
                return MiniMp.UnpackMap(plain);
            }
            return d;
        }

        /// <summary>
        /// Copies len bytes from off; an out-of-range window throws from BlockCopy.
        /// </summary>
        private static byte[] Slice(byte[] b, int off, int len)
        {
            byte[] r = new byte[len];
            Buffer.BlockCopy(b, off, r, 0, len);
            return r;
        }

        /// <summary>
        /// Returns the first offset where every needle byte matches. It scans byte by byte, and
        /// returns -1 when the needle is longer than the haystack.
        /// </summary>
        private static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                bool hit = true;
                for (int j = 0; j < needle.Length; j++) { if (hay[i + j] != needle[j]) { hit = false; break; } }
                if (hit) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns def only for a missing key; a present null is returned as null.
        /// </summary>
        private static object Get(Dictionary<string, object> d, string key, object def) { return d.TryGetValue(key, out object v) ? v : def; }

        private static float Fl(object o) { return Convert.ToSingle(o); }

        // ══════════════════════════ 贴图插件运行时重载（KCOX / ME）══════════════════════════
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D> _meTexCache = new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();
        // 卡里的 "pl" 列表携带 KCOX / ME(MaterialEditor) 的会话期数据；贴图可从 tex_path 指向的贴图池还原。
        // 衣服卡按槽位 id（见 ClothesIds）在无 KCOX 数据时清掉该槽旧遮盖。
        internal static readonly string[] ClothesIds = { "ct_clothesTop", "ct_clothesBot", "ct_inner_t", "ct_inner_b", "ct_gloves", "ct_panst", "ct_socks", "ct_shoes" };

        /// <summary>
        /// The slot id for clearing overlays is taken from the data map's own "t" and "index"
        /// entries, only when they name a clothes card with index 0–7. With no "pl" entries that
        /// slot is simply cleared. Otherwise each entry's "b" text is base64-decoded and unpacked,
        /// then routed by "k" to the overlay or MaterialEditor code. Entries that fail any step are
        /// skipped. The slot is cleared at the end if no overlay slot was applied.
        /// </summary>
        private static void ApplyTexPluginsRuntime(ChaControl cha, Dictionary<string, object> dd, string cardPath)
        {
            string clothesId = null;
            if (dd != null && dd.TryGetValue("t", out object tv) && tv as string == "clothes" && dd.TryGetValue("index", out object iv)
                && Convert.ToInt32(iv) >= 0 && Convert.ToInt32(iv) < ClothesIds.Length)
                clothesId = ClothesIds[Convert.ToInt32(iv)];
            List<object> pl = null;
            if (dd != null && dd.TryGetValue("pl", out object plo)) pl = plo as List<object>;
            if (pl == null || pl.Count == 0)
            {
                if (clothesId != null) ClearKcoxSlot(cha, clothesId);
                return;
            }
            System.Collections.IDictionary texPool = null;
            string texPath = dd.TryGetValue("tex_path", out object tpo) ? tpo as string : null;
            if (!string.IsNullOrEmpty(texPath))
            {
                // Any failure to locate or read the pool, including a missing parent directory,
                // becomes a null pool. Entries that need it are then skipped.
                try { texPool = LoadTexPool(cardPath, texPath); } catch { texPool = null; }
                if (texPool == null) Plugin.Log("[SlotCmd] 贴图池未找到: " + texPath);
            }
            bool kcoxApplied = false;
            foreach (object item in pl)
            {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry == null) continue;
                string key = entry.TryGetValue("k", out object ko) ? ko as string : null;
                string b64 = entry.TryGetValue("b", out object bo) ? bo as string : null;
                if (key == null || b64 == null) continue;
                byte[] raw;
                try { raw = Convert.FromBase64String(b64); } catch { continue; }
                object unpacked;
                try { unpacked = MiniMp.Unpack(raw); } catch { continue; }
                if (unpacked == null) continue;
                if (key == "KCOX")
                {
                    System.Collections.IDictionary kd = unpacked as System.Collections.IDictionary;
                    if (kd != null && ApplyKcoxRuntime(cha, kd, texPool) > 0) kcoxApplied = true;
                }
                else if (key == "ME")
                {
                    Dictionary<string, object> md = unpacked as Dictionary<string, object>;
                    if (md != null) ApplyMeRuntime(cha, md, texPool);
                }
            }
            if (clothesId != null && !kcoxApplied) ClearKcoxSlot(cha, clothesId);
        }

        // 贴图池：先找拆卡贴图库，再找卡所在目录；文件内带 TEXK 帧则取帧，否则整文件解包。
        private static System.Collections.IDictionary LoadTexPool(string cardPath, string texPath)
        {
            // Looks first in a sibling folder of the card's fourth ancestor directory, then under
            // the card's own folder. For example, card X\A\B\C\D\card.png uses root X\A and pool
            // X\拆卡贴图库. A shallower path makes GetParent return null and throw, which the caller
            // catches.
            string cardDir = Path.GetDirectoryName(Path.GetFullPath(cardPath));
            string root = Directory.GetParent(Directory.GetParent(Directory.GetParent(cardDir).FullName).FullName).FullName;
            string poolDir = Path.Combine(Directory.GetParent(root).FullName, "拆卡贴图库");
            string rel = texPath.Replace('/', '\\');
            foreach (string candidate in new string[] { ResolveUnder(poolDir, rel), ResolveUnder(cardDir, rel) })
            {
                if (candidate == null || !File.Exists(candidate)) continue;
                byte[] bytes = File.ReadAllBytes(candidate);
                // Uses the last marker match in the file. A valid frame is unpacked alone. If
                // there is no frame, or the frame is not a map, the whole file is unpacked, and a
                // non-map result moves on to the next candidate.
                int p = LastIndexOfBytes(bytes, new byte[] { 0x04, 0x54, 0x45, 0x58, 0x4B });
                if (p >= 0 && p + 9 <= bytes.Length)
                {
                    int len = BitConverter.ToInt32(bytes, p + 5);
                    if (len >= 0 && p + 9 + len <= bytes.Length)
                    {
                        System.Collections.IDictionary framed = MiniMp.Unpack(Slice(bytes, p + 9, len)) as System.Collections.IDictionary;
                        if (framed != null) return framed;
                    }
                }
                System.Collections.IDictionary whole = MiniMp.Unpack(bytes) as System.Collections.IDictionary;
                if (whole != null) return whole;
            }
            return null;
        }

        // 相对路径解析到目录内；落在目录之外则返回 null。
        private static string ResolveUnder(string baseDir, string rel)
        {
            // Combines and normalizes the path, then requires it to start with the base directory
            // plus a separator, compared case-insensitively. For example, "..\x.png" resolves
            // outside the base and yields null.
            string full = Path.GetFullPath(Path.Combine(baseDir, rel));
            string prefix = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Scans from the end backwards and returns the last match. When the needle is longer than
        /// the haystack the loop never runs and -1 is returned.
        /// </summary>
        private static int LastIndexOfBytes(byte[] hay, byte[] needle)
        {
            for (int i = hay.Length - needle.Length; i >= 0; i--)
            {
                bool hit = true;
                for (int j = 0; j < needle.Length; j++) { if (hay[i + j] != needle[j]) { hit = false; break; } }
                if (hit) return i;
            }
            return -1;
        }

        // ME：按渲染器名补挂贴图 / 浮点 / 颜色 / 渲染器属性
        private static void ApplyMeRuntime(ChaControl cha, Dictionary<string, object> sub, System.Collections.IDictionary texPool)
        {
            // TextureDictionary maps texture ids to raw image bytes or to a key in the pool's "ME"
            // map. Renderers, including inactive ones, are collected once before any list is
            // processed, so every entry matches against that fixed set by name.
            System.Collections.IDictionary refs = null;
            byte[] tdBytes = sub.TryGetValue("TextureDictionary", out object tdo) ? tdo as byte[] : null;
            if (tdBytes != null)
            {
                try { refs = MiniMp.Unpack(tdBytes) as System.Collections.IDictionary; } catch { refs = null; }
            }
            System.Collections.IDictionary mePool = texPool != null ? texPool["ME"] as System.Collections.IDictionary : null;
            Renderer[] rends = cha.GetComponentsInChildren<Renderer>(true);
            Func<int, byte[]> poolBytes = tid =>
            {
                if (refs == null) return null;
                // Tries the integer id as a key first, then its decimal text, since unpacked maps
                // may use either.
                object rv = refs.Contains(tid) ? refs[tid] : refs.Contains(tid.ToString()) ? refs[tid.ToString()] : null;
                byte[] raw = rv as byte[];
                if (raw != null) return raw;
                string poolKey = rv as string;
                if (poolKey != null && mePool != null && mePool.Contains(poolKey)) return mePool[poolKey] as byte[];
                return null;
            };
            Func<int, Texture2D> poolTex = tid =>
            {
                byte[] raw = poolBytes(tid);
                if (raw == null || raw.Length < 8) return null;
                // Cached textures are keyed by texture id, byte length and a hash of the bytes, so
                // two different images with the same id and size get their own entries.
                string cacheKey = tid + ":" + raw.Length + ":" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(raw));
                Texture2D cached;
                if (_meTexCache.TryGetValue(cacheKey, out cached) && cached != null) return cached;
                // The 2×2 texture is resized by LoadImage. A decode failure returns null and
                // caches nothing. Cached textures are kept in the static map, which this code only
                // adds to.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try { ImageConversion.LoadImage(tex, raw); } catch { return null; }
                tex.name = "ME_" + tid;
                _meTexCache[cacheKey] = tex;
                return tex;
            };
            Action<string, Action<Dictionary<string, object>>> forEachEntry = (listKey, act) =>
            {
                // Each list is stored as packed bytes under its own key. A missing key, or a value
                // that does not unpack to a list, is ignored, and non-map items are skipped.
                byte[] lb = sub.TryGetValue(listKey, out object lo) ? lo as byte[] : null;
                if (lb == null) return;
                List<object> list = MiniMp.Unpack(lb) as List<object>;
                if (list == null) return;
                foreach (object item in list)
                {
                    Dictionary<string, object> entry = item as Dictionary<string, object>;
                    if (entry != null) act(entry);
                }
            };
            // The texture is set on every material of every renderer with that exact name, without
            // a HasProperty check. The renderer's materials accessor works on that renderer's own
            // material instances.
            forEachEntry("MaterialTexturePropertyList", e =>
            {
                string rn = e.TryGetValue("RendererName", out object rno) ? rno as string : null;
                string prop = e.TryGetValue("Property", out object po) ? po as string : null;
                if (rn == null || prop == null || !e.TryGetValue("TexID", out object tido)) return;
                Texture2D tex = poolTex(Convert.ToInt32(tido));
                if (tex == null) return;
                foreach (Renderer r in rends)
                {
                    if (r.name != rn) continue;
                    foreach (Material m in r.materials) m.SetTexture(prop, tex);
                }
            });
            forEachEntry("MaterialFloatPropertyList", e =>
            {
                string rn = e.TryGetValue("RendererName", out object rno) ? rno as string : null;
                string prop = e.TryGetValue("Property", out object po) ? po as string : null;
                if (rn == null || prop == null || !e.TryGetValue("Value", out object vo)) return;
                float val;
                // The value is parsed from its text form with the current culture, and unparsable
                // values skip the entry. Only materials that declare the property are changed.
                if (!float.TryParse(vo as string ?? vo.ToString(), out val)) return;
                foreach (Renderer r in rends)
                {
                    if (r.name != rn) continue;
                    foreach (Material m in r.materials) { if (m.HasProperty(prop)) m.SetFloat(prop, val); }
                }
            });
            forEachEntry("MaterialColorPropertyList", e =>
            {
                string rn = e.TryGetValue("RendererName", out object rno) ? rno as string : null;
                string matName = e.TryGetValue("MaterialName", out object mno) ? mno as string : null;
                string prop = e.TryGetValue("Property", out object po) ? po as string : null;
                if (rn == null || prop == null || !e.TryGetValue("Value", out object vo)) return;
                List<object> arr = vo as List<object>;
                if (arr == null || arr.Count < 4) return;
                // A channel that fails to convert falls back to 0, or 1 for alpha. For example,
                // [1, 0.5, "x", null] becomes (1, 0.5, 0, 1).
                float ChannelAt(int i) { try { return Convert.ToSingle(arr[i]); } catch { return i == 3 ? 1f : 0f; } }
                Color col = new Color(ChannelAt(0), ChannelAt(1), ChannelAt(2), ChannelAt(3));
                foreach (Renderer r in rends)
                {
                    if (r.name != rn) continue;
                    foreach (Material m in r.materials)
                    {
                        // When a material name is given, only materials matching it, directly or
                        // with Unity's instance suffix, receive the color.
                        if (matName != null && !MatNameMatch(m.name, matName)) continue;
                        if (m.HasProperty(prop)) m.SetColor(prop, col);
                    }
                }
            });
            forEachEntry("RendererPropertyList", e =>
            {
                string rn = e.TryGetValue("RendererName", out object rno) ? rno as string : null;
                if (rn == null || !e.TryGetValue("Property", out object po) || !e.TryGetValue("Value", out object vo)) return;
                int prop;
                // Property 0 sets enabled, 1 sets shadow casting mode clamped to 0–2, and 2 sets
                // receive shadows. The flag is true for any non-zero integer, or for the text
                // "true" when the value is not numeric. For example, "5" with property 1 gives
                // mode 2.
                try { prop = Convert.ToInt32(po); } catch { return; }
                string sval = vo as string ?? vo.ToString();
                bool flag;
                try { flag = Convert.ToInt32(sval) != 0; } catch { flag = string.Equals(sval, "true", StringComparison.OrdinalIgnoreCase); }
                foreach (Renderer r in rends)
                {
                    if (r.name != rn) continue;
                    if (prop == 0) r.enabled = flag;
                    else if (prop == 1)
                    {
                        int mode;
                        try { mode = Convert.ToInt32(sval); } catch { continue; }
                        r.shadowCastingMode = (UnityEngine.Rendering.ShadowCastingMode)Mathf.Clamp(mode, 0, 2);
                    }
                    else if (prop == 2) r.receiveShadows = flag;
                    else Plugin.Log("[SlotCmd] ME RendererProperty 未知枚举 " + prop + " 跳过");
                }
            });
        }

        /// <summary>
        /// Material names match exactly, or after stripping Unity's " (Instance)" suffix, e.g.
        /// "Skin (Instance)" matches "Skin".
        /// </summary>
        private static bool MatNameMatch(string matName, string target)
        {
            if (matName == target) return true;
            if (matName.EndsWith(" (Instance)") && matName.Substring(0, matName.Length - " (Instance)".Length) == target) return true;
            return false;
        }
    }
}
