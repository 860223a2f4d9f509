/*
 * Answers local commands about the character catalogue and the current character by building JSON
 * text by hand with StringBuilder. It also dresses a character from a card file on disk.
 * ServeList, ServeExportNames and ServeExportParents read category lists or a static parent-name
 * table. ServeCharaState reports the target's current clothes and accessory slots. ServeThumb
 * hands back PNG bytes through _pendingPng. WearSetFromCard first works out whether the file is a
 * character card or a clothes card, then copies clothes, accessories and (for character cards)
 * hair onto the target slot by slot, collecting per-slot failures instead of aborting, and finally
 * schedules KCOX overlays from the raw file bytes through a coroutine.
 */
using System;
using System.Collections;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using AIChara;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using UnityEngine.UI;
using CharaCustom;
using Studio;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---------- 动作/镜头 状态 ----------
        private readonly System.Collections.Generic.Dictionary<int, CharaAnimState> _animStates = new System.Collections.Generic.Dictionary<int, CharaAnimState>();
        /// <summary>
        /// Starts at -1 before any character index is stored.
        /// </summary>
        private int _animReplayChara = -1;
        /// <summary>
        /// Starts at -1, so the first signature the code compares against cannot match it.
        /// </summary>
        private int _animStudioSignature = -1;
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Studio.OCIChar>> _animStudioCharas = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Studio.OCIChar>>();
        /// <summary>
        /// A concurrent queue, so requests can be added from a thread other than the one that
        /// drains them.
        /// </summary>
        private readonly ConcurrentQueue<AnimShotRequest> _animShotQueue = new ConcurrentQueue<AnimShotRequest>();
        private string _lastSceneName = "";

        // ---------- 任务队列（线程安全） ----------
        private readonly ConcurrentQueue<Job> _jobs = new ConcurrentQueue<Job>();

        // ---------- 渲染队列 ----------
        private readonly ConcurrentDictionary<string, RenderJob> _renders = new ConcurrentDictionary<string, RenderJob>();

        // 已导出 PNG 的内存缓存
        internal readonly ThumbnailCache _thumbs = new ThumbnailCache();

        private float _fpsEmaMs = 16.7f;   // 帧时间 EMA（毫秒）；初值≈60fps
        private float _lastFps = 60f;
        private float _lastAvgMs = 16.7f;

        // ---- 缩略图请求级 PNG 缓存 ----
        private readonly System.Collections.Generic.Dictionary<string, byte[]> _thumbCache = new System.Collections.Generic.Dictionary<string, byte[]>();

        /// <summary>
        /// Finds the OCIChar behind a node by trying five member names in turn, field first and
        /// then property of the same name. The first value that is an OCIChar wins. A name whose
        /// lookup or read throws is skipped rather than failing the whole search, and null input or
        /// no match gives null.
        /// </summary>
        private static OCIChar NodeToOCI(object node)
        {
            if (node == null) return null;
            Type type = node.GetType();
            foreach (string name in new string[] { "nodeObject", "nodeObj", "ociObject", "objectInfo", "oci" })
            {
                try
                {
                    FieldInfo field = type.GetField(name);
                    object value = field != null ? field.GetValue(node) : null;
                    // A missing field and a field holding null both fall through to the property
                    // of the same name.
                    if (value == null)
                    {
                        PropertyInfo prop = type.GetProperty(name);
                        if (prop != null) value = prop.GetValue(node, null);
                    }
                    OCIChar oci = value as OCIChar;
                    if (oci != null) return oci;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Returns {"ok":true,"items":[...]} with one {"id":...,"name":...} object per entry of the
        /// category's select list. A null list yields an empty items array rather than an error.
        /// </summary>
        private string ServeList(ChaListDefine.CategoryNo cat)
        {
            List<CustomSelectInfo> list = CvsBase.CreateSelectList(cat, ChaListDefine.KeyType.Unknown);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"items\":[");
            bool first = true;
            if (list != null)
            {
                foreach (CustomSelectInfo info in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"id\":").Append(info.id);
                    // Json.Esc output is appended directly as the JSON value with no quotes added
                    // here, so it must supply its own.
                    sb.Append(",\"name\":").Append(Json.Esc(info.name));
                    sb.Append('}');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Builds one JSON object with keys clothes_f, clothes_m, hair, accessory and facebody.
        /// Each section has its own try, so a failing section is logged and its key gets an empty
        /// object while the others are still filled. The finished text is also written to
        /// ordermap.json, and a write failure only logs a warning; the JSON is returned either way.
        /// </summary>
        private string ServeExportNames()
        {
            StringBuilder sb = new StringBuilder("{\"ok\":true,");
            try
            {
                // The female map is built with sex 1 over kinds 0 to 7, the male map with sex 0
                // over only kinds 0, 1, 4 and 7.
                AppendNameMap(sb, "clothes_f", 1, new int[] { 0, 1, 2, 3, 4, 5, 6, 7 });
            }
            catch (Exception ex)
            {
                Logger.LogError(FullError(ex));
                sb.Append("\"clothes_f\":{}");
            }
            sb.Append(',');
            try
            {
                AppendNameMap(sb, "clothes_m", 0, new int[] { 0, 1, 4, 7 });
            }
            catch (Exception ex)
            {
                Logger.LogError(FullError(ex));
                sb.Append("\"clothes_m\":{}");
            }
            sb.Append(',');
            try
            {
                sb.Append("\"hair\":{");
                // Four hair parts, 0 to 3, each keyed by its part number and filled from the
                // category HairCat returns for it.
                for (int part = 0; part < 4; part++)
                {
                    if (part > 0) sb.Append(',');
                    sb.Append('"').Append(part).Append("\":");
                    AppendListNames(sb, HairCat(part));
                }
                sb.Append('}');
            }
            catch (Exception ex)
            {
                Logger.LogError(FullError(ex));
                sb.Append("\"hair\":{}");
            }
            sb.Append(',');
            try
            {
                sb.Append("\"accessory\":{");
                // Accessory categories are the inclusive numeric range 350 to 408, which gives 59
                // keys; each number is cast straight to CategoryNo.
                for (int cat = 350; cat <= 408; cat++)
                {
                    if (cat > 350) sb.Append(',');
                    sb.Append('"').Append(cat).Append("\":");
                    AppendListNames(sb, (ChaListDefine.CategoryNo)cat);
                }
                sb.Append('}');
            }
            catch (Exception ex)
            {
                Logger.LogError(FullError(ex));
                sb.Append("\"accessory\":{}");
            }
            sb.Append(',');
            try
            {
                sb.Append("\"facebody\":{");
                bool first = true;
                foreach (int cat in FaceBodyCats)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(cat).Append("\":");
                    AppendListNames(sb, (ChaListDefine.CategoryNo)cat);
                }
                sb.Append('}');
            }
            catch (Exception ex)
            {
                Logger.LogError(FullError(ex));
                sb.Append("\"facebody\":{}");
            }
            sb.Append('}');
            string json = sb.ToString();
            try
            {
                // The folder lives under the machine-wide common application data path and is
                // created if missing before the write.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZALNEZO");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "ordermap.json"), json);
            }
            catch (Exception ex)
            {
                LogWarn("[SlotCmd] 序数缓存落盘失败: " + ex.Message);
            }
            return json;
        }

        /// <summary>
        /// Writes "key":{"kind":{...},...} with one nested name map per listed clothes kind. The
        /// category for each kind comes from ClothesCat for the given sex.
        /// </summary>
        private void AppendNameMap(StringBuilder sb, string key, int sex, int[] kinds)
        {
            sb.Append('"').Append(key).Append("\":{");
            bool first = true;
            foreach (int kind in kinds)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(kind).Append("\":");
                AppendListNames(sb, ClothesCat(sex, kind));
            }
            sb.Append('}');
        }

        /// <summary>
        /// Writes one JSON object mapping id to name for a category. The id is turned to a string
        /// and escaped so it can serve as an object key. Any exception while listing is swallowed
        /// and the closing brace is still appended, so a category that fails to list shows up as an
        /// empty object.
        /// </summary>
        private void AppendListNames(StringBuilder sb, ChaListDefine.CategoryNo cat)
        {
            sb.Append('{');
            try
            {
                List<CustomSelectInfo> list = CvsBase.CreateSelectList(cat, ChaListDefine.KeyType.Unknown);
                bool first = true;
                if (list != null)
                {
                    foreach (CustomSelectInfo info in list)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(Json.Esc(Convert.ToString(info.id))).Append(':').Append(Json.Esc(info.name));
                    }
                }
            }
            catch
            {
            }
            sb.Append('}');
        }

        /// <summary>
        /// Reads the static AccessoryParentName string array from ChaAccessoryDefine through
        /// reflection, trying a field first and then a property. It returns the names as a parents
        /// array, with null entries written as empty strings. If neither member exists, or anything
        /// throws, it returns Json.Err instead.
        /// </summary>
        private string ServeExportParents()
        {
            try
            {
                Type type = typeof(ChaAccessoryDefine);
                string[] names = null;
                FieldInfo field = type.GetField("AccessoryParentName");
                if (field != null) names = field.GetValue(null) as string[];
                if (names == null)
                {
                    PropertyInfo prop = type.GetProperty("AccessoryParentName");
                    if (prop != null) names = prop.GetValue(null, null) as string[];
                }
                if (names == null) return Json.Err("AccessoryParentName not found");
                StringBuilder sb = new StringBuilder("{\"ok\":true,\"parents\":[");
                for (int i = 0; i < names.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Json.Esc(names[i] ?? ""));
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return Json.Err(ex.Message);
            }
        }

        /// <summary>
        /// Reports the character returned by GetTarget(0): sex, full name, the coordinateType read
        /// through GetIntMember (0 when absent), accessory capacity, and whether
        /// MoreAccessoriesSupport is available. It then lists every clothes kind id and every
        /// accessory slot with its type and id from the current coordinate.
        /// </summary>
        private string ServeCharaState()
        {
            ChaControl cha = GetTarget(0);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,");
            sb.Append("\"sex\":").Append(cha.sex).Append(',');
            sb.Append("\"name\":").Append(Json.Esc(cha.fileParam.fullname)).Append(',');
            sb.Append("\"coordinateType\":").Append(GetIntMember(cha.fileStatus, "coordinateType", 0)).Append(',');
            sb.Append("\"acc_capacity\":").Append(MoreAccessoriesSupport.AccCapacity(cha)).Append(',');
            sb.Append("\"acc_ma\":").Append(MoreAccessoriesSupport.Available ? "true" : "false").Append(',');
            sb.Append("\"clothes\":[");
            for (int kind = 0; kind < cha.nowCoordinate.clothes.parts.Length; kind++)
            {
                if (kind > 0) sb.Append(',');
                sb.Append("{\"kind\":").Append(kind).Append(",\"id\":").Append(cha.nowCoordinate.clothes.parts[kind].id).Append('}');
            }
            sb.Append("],\"accessory\":[");
            for (int slot = 0; slot < cha.nowCoordinate.accessory.parts.Length; slot++)
            {
                if (slot > 0) sb.Append(',');
                ChaFileAccessory.PartsInfo part = cha.nowCoordinate.accessory.parts[slot];
                sb.Append("{\"slot\":").Append(slot).Append(",\"type\":").Append(part.type).Append(",\"id\":").Append(part.id).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Looks up the PNG for a category item through _thumbs. The factory passed in scans the
        /// category's select list for a matching id, loads that entry's texture asset and encodes
        /// it to PNG. On success the bytes go to _pendingPng and the marker string "__PNG__" is
        /// returned in place of JSON text; a missing list, id or texture yields a "thumbnail not
        /// found" error.
        /// </summary>
        private string ServeThumb(ChaListDefine.CategoryNo cat, int id)
        {
            byte[] png = _thumbs.Get(cat, id, () =>
            {
                List<CustomSelectInfo> list = CvsBase.CreateSelectList(cat, ChaListDefine.KeyType.Unknown);
                if (list == null) return null;
                foreach (CustomSelectInfo info in list)
                {
                    if (info.id != id) continue;
                    // Only the first entry with a matching id is tried; a null texture returns
                    // null rather than continuing the scan.
                    Texture2D tex = CommonLib.LoadAsset<Texture2D>(info.assetBundle, info.assetName, false, "");
                    if (tex == null) return null;
                    try
                    {
                        return ImageConversion.EncodeToPNG(tex);
                    }
                    finally
                    {
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                return null;
            });
            if (png == null) return Json.Err("thumbnail not found");
            _pendingPng = png;
            return "__PNG__";
        }

        /// <summary>
        /// Applies the outfit in a card file to the given character and returns a summary string.
        /// It throws when the path is empty or missing, or when the file parses neither as a
        /// character card nor as a clothes card. The raw bytes are read once up front, because the
        /// KCOX step re-parses them itself.
        /// </summary>
        private string WearSetFromCard(ChaControl cha, string path)
        {
            if (string.IsNullOrEmpty(path)) throw new Exception("usage: wearset <卡路径>");
            if (!File.Exists(path)) throw new Exception("card not found: " + path);
            byte[] raw = File.ReadAllBytes(path);
            Log("[SlotCmd] wearset enter: " + path + " target=" + (cha != null && cha.fileParam != null ? cha.fileParam.fullname : "null"));
            bool isChara = false;
            bool isCoord = false;
            // Detection loads into a throwaway object; the card is loaded a second time below into
            // the object actually used.
            ChaFileControl probe = new ChaFileControl();
            try
            {
                // Character detection uses the target's sex, so a character card of the other sex
                // may fall through to the clothes-card probe.
                isChara = probe.LoadCharaFile(path, cha.sex, false, false);
            }
            catch (Exception ex)
            {
                Log("[SlotCmd] wearset detect chara failed: " + ex.Message);
            }
            if (!isChara)
            {
                ChaFileCoordinate probeCoord = new ChaFileCoordinate();
                try
                {
                    isCoord = TryLoadCoordinateFile(probeCoord, path);
                }
                catch (Exception ex)
                {
                    Log("[SlotCmd] wearset detect coord failed: " + ex.Message);
                }
            }
            Log("[SlotCmd] wearset detect result isChara=" + isChara + " isCoord=" + isCoord);
            if (!isChara && !isCoord) throw new Exception("无法识别的卡类型（既非角色卡也非服装卡）");

            ChaFileCoordinate coord;
            ChaFileHair hair = null;
            // Hair and coordinateType are only taken from character cards; clothes cards leave
            // them null, so hair is untouched and KCOX group choice falls back to the first group.
            int? coordType = null;
            if (isChara)
            {
                ChaFileControl file = new ChaFileControl();
                if (!file.LoadCharaFile(path, cha.sex, false, false)) throw new Exception("角色卡读取失败（LoadCharaFile 返回 false，可能性别不符或卡损坏）");
                coord = file.coordinate;
                hair = file.custom != null ? file.custom.hair : null;
                coordType = TryReadCoordinateType(file);
            }
            else
            {
                coord = new ChaFileCoordinate();
                if (!TryLoadCoordinateFile(coord, path)) throw new Exception("服装卡读取失败（ChaFileCoordinate.LoadFile 不可用或卡损坏）");
            }
            if (coord == null || coord.clothes == null || coord.clothes.parts == null || coord.accessory == null || coord.accessory.parts == null)
                throw new Exception("卡内无服装数据");

            List<string> skipped = new List<string>();
            int clothesCount = WearSetClothes(cha, coord, skipped);
            int accCount = WearSetAccessories(cha, coord, skipped);
            int hairCount = hair != null ? WearSetHair(cha, hair, skipped) : 0;
            int kcoxCount = WearSetKcox(cha, raw, isChara, coordType);
            // The clothes total is the target's own kind count, accessories are out of a fixed 20
            // and hair out of 4. For example, 6 of 8 clothes and 18 accessories give "衣服 6/8, 饰品
            // 18/20".
            string result = "穿戴完成: 衣服 " + clothesCount + "/" + cha.nowCoordinate.clothes.parts.Length + ", 饰品 " + accCount + "/20"
                + (hair != null ? ", 发型 " + hairCount + "/4" : "")
                + (kcoxCount > 0 ? ", KCOX覆盖层 " + kcoxCount + " 件" : "");
            if (skipped.Count > 0)
            {
                // At most the first five skipped slots are named; with seven failures the text
                // lists five and ends with " …".
                result = result + "；缺件跳过 " + skipped.Count + " 槽: " + string.Join(",", skipped.GetRange(0, Math.Min(5, skipped.Count)).ToArray()) + (skipped.Count > 5 ? " …" : "");
            }
            Log("[SlotCmd] wearset " + path + " → " + result);
            return result;
        }

        /// <summary>
        /// Copies each clothes kind of the source coordinate onto the character's current
        /// coordinate and counts the kinds set successfully. Every slot runs in its own try, so one
        /// failure only adds an entry to skipped. A source with fewer kinds than the target clears
        /// the extra target kinds.
        /// </summary>
        private int WearSetClothes(ChaControl cha, ChaFileCoordinate src, List<string> skipped)
        {
            Log("[SlotCmd] WearSetClothes enter target=" + (cha != null && cha.fileParam != null ? cha.fileParam.fullname : "null"));
            int done = 0;
            int count = cha.nowCoordinate.clothes.parts.Length;
            for (int kind = 0; kind < count; kind++)
            {
                try
                {
                    ChaFileClothes.PartsInfo srcPart = kind < src.clothes.parts.Length ? src.clothes.parts[kind] : null;
                    ChaFileClothes.PartsInfo dstPart = cha.nowCoordinate.clothes.parts[kind];
                    // The KCOX overlay for this kind is cleared before anything else, so an old
                    // overlay is not left on a replaced or emptied garment; kinds beyond
                    // ClothesIds are not cleared.
                    if (kind < LibraryCard.ClothesIds.Length) LibraryCard.ClearKcoxSlot(cha, LibraryCard.ClothesIds[kind]);
                    // A missing source part or id 0 means empty: the kind is set to id 0 and
                    // counted neither as done nor as skipped.
                    if (srcPart == null || srcPart.id == 0)
                    {
                        cha.ChangeClothes(kind, 0, false);
                        continue;
                    }
                    LibraryCard.ItemPrecheck(cha, (int)ClothesCat(cha.sex, kind), srcPart.id, srcPart.id, null);
                    CopyClothesColorInfo(srcPart, dstPart);
                    dstPart.breakRate = srcPart.breakRate;
                    // hideOpt is cloned so the target does not share the source's array.
                    if (srcPart.hideOpt != null) dstPart.hideOpt = (bool[])srcPart.hideOpt.Clone();
                    dstPart.id = srcPart.id;
                    cha.ChangeClothes(kind, srcPart.id, false);
                    // The id is read back after ChangeClothes; if it is not the requested id, the
                    // kind is reported as skipped instead of counted.
                    int readBack = cha.nowCoordinate.clothes.parts[kind].id;
                    if (readBack != srcPart.id) throw new Exception("回读 id=" + readBack + "，期望 " + srcPart.id);
                    done++;
                }
                catch (Exception ex)
                {
                    skipped.Add("衣" + kind + ":" + ex.GetBaseException().Message);
                    LogWarn("[SlotCmd] wearset 衣服槽 " + kind + " 跳过: " + ex);
                }
            }
            return done;
        }

        /// <summary>
        /// Copies accessory slots 0 to 19 from the source onto the current coordinate and counts
        /// the slots applied. An index past the end of either array is handled like any other
        /// per-slot exception and lands in skipped.
        /// </summary>
        private int WearSetAccessories(ChaControl cha, ChaFileCoordinate src, List<string> skipped)
        {
            int done = 0;
            for (int slot = 0; slot < 20; slot++)
            {
                try
                {
                    ChaFileAccessory.PartsInfo srcPart = slot < src.accessory.parts.Length ? src.accessory.parts[slot] : null;
                    ChaFileAccessory.PartsInfo dstPart = cha.nowCoordinate.accessory.parts[slot];
                    // Type 350 with id 0 is treated as an empty slot, as is a slot the source does
                    // not have; the target slot is then reset to 350, 0 and an empty parent key.
                    if (srcPart == null || (srcPart.type == 350 && srcPart.id == 0))
                    {
                        dstPart.type = 350;
                        dstPart.id = 0;
                        dstPart.parentKey = "";
                        cha.ChangeAccessory(slot, 350, 0, "", false);
                        continue;
                    }
                    LibraryCard.ItemPrecheck(cha, srcPart.type, srcPart.id, srcPart.id, null);
                    CopyAccessoryColorInfo(srcPart, dstPart);
                    dstPart.type = srcPart.type;
                    dstPart.id = srcPart.id;
                    dstPart.parentKey = srcPart.parentKey;
                    dstPart.hideCategory = srcPart.hideCategory;
                    dstPart.hideTiming = srcPart.hideTiming;
                    dstPart.noShake = srcPart.noShake;
                    // addMove is cloned so later edits to the target's offsets cannot alter the
                    // source coordinate.
                    if (srcPart.addMove != null) dstPart.addMove = (Vector3[,])srcPart.addMove.Clone();
                    // When the card gives no parent key, the item's list entry supplies one from
                    // its Parent info. A literal "null" string there is ignored, and lookup errors
                    // leave the key empty.
                    if (string.IsNullOrEmpty(dstPart.parentKey))
                    {
                        try
                        {
                            ListInfoBase info = cha.lstCtrl.GetListInfo((ChaListDefine.CategoryNo)srcPart.type, srcPart.id);
                            if (info != null)
                            {
                                string parent = info.GetInfo(ChaListDefine.KeyType.Parent);
                                if (!string.IsNullOrEmpty(parent) && parent != "null") dstPart.parentKey = parent;
                            }
                        }
                        catch
                        {
                        }
                    }
                    cha.ChangeAccessory(slot, srcPart.type, srcPart.id, dstPart.parentKey ?? "", false);
                    // Colors are copied into the part data before ChangeAccessory;
                    // ChangeAccessoryColor comes afterwards so it acts on the slot just changed.
                    cha.ChangeAccessoryColor(slot);
                    done++;
                }
                catch (Exception ex)
                {
                    skipped.Add("饰" + slot + ":" + ex.GetBaseException().Message);
                    LogWarn("[SlotCmd] wearset 饰品槽 " + slot + " 跳过: " + ex);
                }
            }
            return done;
        }

        /// <summary>
        /// Copies up to four hair parts (fewer if the target has fewer) and counts the parts
        /// applied. A null parts array on the source gives 0 without touching anything.
        /// </summary>
        private int WearSetHair(ChaControl cha, ChaFileHair srcHair, List<string> skipped)
        {
            int done = 0;
            if (srcHair.parts == null) return 0;
            int count = Math.Min(4, cha.chaFile.custom.hair.parts.Length);
            for (int part = 0; part < count; part++)
            {
                try
                {
                    ChaFileHair.PartsInfo srcPart = part < srcHair.parts.Length ? srcHair.parts[part] : null;
                    ChaFileHair.PartsInfo dstPart = cha.chaFile.custom.hair.parts[part];
                    int id = srcPart != null ? srcPart.id : 0;
                    // Part 0 is never cleared: an id 0 there is still prechecked and passed to
                    // ChangeHair, while other parts with id 0 are simply removed.
                    if (id == 0 && part != 0)
                    {
                        cha.ChangeHair(part, 0, false);
                        continue;
                    }
                    // The precheck category is 300 plus the part index, so part 2 is checked
                    // against category 302.
                    LibraryCard.ItemPrecheck(cha, 300 + part, id, id, null);
                    // Colors are written into the part data before ChangeHair and then pushed with
                    // ChangeSettingHairColor.
                    if (srcPart != null) CopyHairColorFields(srcPart, dstPart);
                    cha.ChangeHair(part, id, false);
                    cha.ChangeSettingHairColor(part, true, true, true);
                    if (srcPart != null)
                    {
                        try
                        {
                            // The part is read again from the array after ChangeHair, so the extra
                            // fields land on the element the array holds at that point. A failure
                            // here only logs, and the part is still counted as done.
                            dstPart = cha.chaFile.custom.hair.parts[part];
                            CopyHairExtraFields(cha, part, srcPart, dstPart);
                        }
                        catch (Exception ex)
                        {
                            LogWarn("[SlotCmd] wearset 发型件位 " + part + " 扩展参数跳过: " + ex.Message);
                        }
                    }
                    done++;
                }
                catch (Exception ex)
                {
                    skipped.Add("发" + part + ":" + ex.GetBaseException().Message);
                    LogWarn("[SlotCmd] wearset 发型件位 " + part + " 跳过: " + ex);
                }
            }
            return done;
        }

        private static void CopyHairColorFields(ChaFileHair.PartsInfo src, ChaFileHair.PartsInfo dst)
        {
            dst.baseColor = src.baseColor;
            dst.topColor = src.topColor;
            dst.underColor = src.underColor;
            dst.specular = src.specular;
        }

        /// <summary>
        /// Sets each extra hair field and immediately calls its matching ChangeSetting method so
        /// the change is shown. acsColorInfo is copied element by element up to the shorter of the
        /// two arrays and only refreshed when at least one element was copied.
        /// </summary>
        private static void CopyHairExtraFields(ChaControl cha, int part, ChaFileHair.PartsInfo src, ChaFileHair.PartsInfo dst)
        {
            dst.metallic = src.metallic;
            cha.ChangeSettingHairMetallic(part);
            dst.smoothness = src.smoothness;
            cha.ChangeSettingHairSmoothness(part);
            dst.meshType = src.meshType;
            cha.ChangeSettingHairMeshType(part);
            dst.meshColor = src.meshColor;
            cha.ChangeSettingHairMeshColor(part);
            dst.meshLayout = src.meshLayout;
            cha.ChangeSettingHairMeshLayout(part);
            if (src.acsColorInfo != null && dst.acsColorInfo != null)
            {
                int n = Math.Min(src.acsColorInfo.Length, dst.acsColorInfo.Length);
                for (int i = 0; i < n; i++) dst.acsColorInfo[i] = src.acsColorInfo[i];
                if (n > 0) cha.ChangeSettingHairAcsColor(part);
            }
        }

        /// <summary>
        /// Carries KCOX overlays from the card bytes onto the character. It picks one group from
        /// the decoded overlay groups, wraps it under key "0", and starts a coroutine that applies
        /// it after one real-time second. The returned count is the size of the chosen group at
        /// scheduling time, not the number later applied. Any exception is logged and returns 0, so
        /// overlays never fail the outfit change.
        /// </summary>
        private int WearSetKcox(ChaControl cha, byte[] raw, bool isChara, int? srcCoordType)
        {
            try
            {
                IDictionary groups = ExtractKcoxOverlays(raw, isChara);
                if (groups == null || groups.Count == 0) return 0;
                IDictionary chosen = null;
                // With a single group, it is used whatever its key is.
                if (groups.Count == 1)
                {
                    foreach (DictionaryEntry entry in groups)
                    {
                        chosen = entry.Value as IDictionary;
                        break;
                    }
                }
                else
                {
                    // With several groups, the one whose key equals the character card's
                    // coordinateType as text is chosen; for example, type 2 matches key "2".
                    // Without a match or a type, the first group in enumeration order is used.
                    if (srcCoordType.HasValue)
                    {
                        string wanted = srcCoordType.Value.ToString();
                        foreach (DictionaryEntry entry in groups)
                        {
                            if (string.Equals(Convert.ToString(entry.Key), wanted, StringComparison.OrdinalIgnoreCase))
                            {
                                chosen = entry.Value as IDictionary;
                                break;
                            }
                        }
                    }
                    if (chosen == null)
                    {
                        foreach (DictionaryEntry entry in groups)
                        {
                            chosen = entry.Value as IDictionary;
                            break;
                        }
                        Log("[SlotCmd] wearset KCOX: 多穿搭组(" + groups.Count + ")未匹配 coordinateType，应用第一组");
                    }
                }
                if (chosen == null || chosen.Count == 0) return 0;
                Hashtable table = new Hashtable { ["0"] = chosen };
                Log("[SlotCmd] WearSetKcox groups=" + groups.Count + " slots=" + chosen.Count + " wait=1000ms");
                // Waits one second of frames before applying overlays, after the clothes and
                // accessories above have been changed, so those changes settle first without
                // holding the main thread; the result counts the overlay slots that were carried.
                IEnumerator ApplyLater()
                {
                    yield return new WaitForSecondsRealtime(1f);
                    int applied = LibraryCard.ApplyKcoxRuntime(cha, table, null);
                    Log("[SlotCmd] WearSetKcox applied=" + applied + "/" + chosen.Count);
                }
                StartCoroutine(ApplyLater());
                return chosen.Count;
            }
            catch (Exception ex)
            {
                LogWarn("[SlotCmd] wearset KCOX 搬运失败（不影响穿戴）: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Reads the KKEx block for the card kind, takes its "KCOX" list, and expects a dictionary
        /// at index 1 holding an "Overlays" byte array. Those bytes are unpacked a second time with
        /// MiniMp.Unpack. Any missing piece, or a failed unpack, gives null.
        /// </summary>
        private static IDictionary ExtractKcoxOverlays(byte[] d, bool isChara)
        {
            IDictionary block = isChara ? ReadCharaKkexBlock(d) : ReadCoordKkexBlock(d);
            if (block == null || !block.Contains("KCOX")) return null;
            List<object> kcox = block["KCOX"] as List<object>;
            if (kcox == null || kcox.Count < 2) return null;
            IDictionary data = kcox[1] as IDictionary;
            if (data == null || !data.Contains("Overlays")) return null;
            byte[] overlays = data["Overlays"] as byte[];
            if (overlays == null || overlays.Length == 0) return null;
            try
            {
                return MiniMp.Unpack(overlays) as IDictionary;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Locates extended data in a character card. It finds CharaPatBytes, skips two
        /// length-prefixed strings, four bytes and two more strings, then reads a 32-bit header
        /// length and unpacks the header. In the header's lstInfo entries it looks for the one
        /// named "KKEx" and uses its pos and size. Only the first such entry is tried, and any
        /// exception returns null.
        /// </summary>
        private static IDictionary ReadCharaKkexBlock(byte[] d)
        {
            try
            {
                int p = IndexOfBytes(d, CharaPatBytes, 0);
                if (p < 0) return null;
                p = SkipLengthPrefixedString(d, p);
                p = SkipLengthPrefixedString(d, p);
                p += 4;
                p = SkipLengthPrefixedString(d, p);
                p = SkipLengthPrefixedString(d, p);
                int headerLen = BitConverter.ToInt32(d, p);
                p += 4;
                if (headerLen <= 0 || p + headerLen > d.Length) return null;
                IDictionary header = MiniMp.Unpack(SubBytes(d, p, headerLen)) as IDictionary;
                if (header == null || !header.Contains("lstInfo")) return null;
                List<object> infos = header["lstInfo"] as List<object>;
                if (infos == null) return null;
                foreach (object o in infos)
                {
                    IDictionary info = o as IDictionary;
                    if (info == null || !info.Contains("name")) continue;
                    if (!string.Equals(Convert.ToString(info["name"]), "KKEx", StringComparison.Ordinal)) continue;
                    int pos = Convert.ToInt32(info["pos"]);
                    int size = Convert.ToInt32(info["size"]);
                    if (size <= 0) return null;
                    // Offset 8 is tried first, then every offset from 0 to 32. With the header at
                    // 100, headerLen 50 and pos 20, the first attempt reads at 178 and later ones
                    // at 170 through 202. The first slice that unpacks to a dictionary wins.
                    List<int> offsets = new List<int> { 8 };
                    for (int x = 0; x <= 32; x++) offsets.Add(x);
                    foreach (int extra in offsets)
                    {
                        int at = p + headerLen + extra + pos;
                        if (at < 0 || at + size > d.Length) continue;
                        try
                        {
                            IDictionary result = MiniMp.Unpack(SubBytes(d, at, size)) as IDictionary;
                            if (result != null) return result;
                        }
                        catch
                        {
                        }
                    }
                    return null;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Locates extended data in a clothes card. It finds ClothesPatBytes, skips two strings,
        /// four bytes and one string, then scans forward for KkexTailPat. At each hit, a 32-bit
        /// length is read 9 bytes in, and that many bytes from 13 bytes in are unpacked. The scan
        /// moves on one byte past each hit until a slice yields a dictionary or the data runs out.
        /// </summary>
        private static IDictionary ReadCoordKkexBlock(byte[] d)
        {
            try
            {
                int p = IndexOfBytes(d, ClothesPatBytes, 0);
                if (p < 0) return null;
                p = SkipLengthPrefixedString(d, p);
                p = SkipLengthPrefixedString(d, p);
                p += 4;
                p = SkipLengthPrefixedString(d, p);
                int hit = IndexOfBytes(d, KkexTailPat, p);
                while (hit >= 0)
                {
                    // The length field occupies hit+9 to hit+12, so at least 13 bytes must remain
                    // before it can be read.
                    if (hit + 13 > d.Length) break;
                    int len = BitConverter.ToInt32(d, hit + 9);
                    if (len > 0 && hit + 13 + len <= d.Length)
                    {
                        try
                        {
                            IDictionary result = MiniMp.Unpack(SubBytes(d, hit + 13, len)) as IDictionary;
                            if (result != null) return result;
                        }
                        catch
                        {
                        }
                    }
                    hit = IndexOfBytes(d, KkexTailPat, hit + 1);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries every public instance LoadFile overload whose first parameter is a string, in the
        /// order reflection returns them. The path goes first, and each other parameter gets its
        /// declared default, a zeroed value type or null. A bool false result or an exception moves
        /// on to the next overload. Any other result, including a void return, counts as success.
        /// </summary>
        private static bool TryLoadCoordinateFile(ChaFileCoordinate c, string path)
        {
            foreach (MethodInfo method in typeof(ChaFileCoordinate).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.Name != "LoadFile") continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                try
                {
                    object[] args = new object[ps.Length];
                    args[0] = path;
                    for (int k = 1; k < ps.Length; k++)
                        args[k] = ps[k].HasDefaultValue ? ps[k].DefaultValue : (ps[k].ParameterType.IsValueType ? Activator.CreateInstance(ps[k].ParameterType) : null);
                    object ret = method.Invoke(c, args);
                    if (ret is bool && !(bool)ret) continue;
                    Log("[SlotCmd] wearset 服装卡读取 OK: " + method);
                    return true;
                }
                catch
                {
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads fileStatus and then coordinateType from a loaded character file through
        /// reflection, trying a field first and then a property at each step. It returns null when
        /// either is missing or anything throws, and otherwise the value converted to int.
        /// </summary>
        private static int? TryReadCoordinateType(ChaFileControl src)
        {
            try
            {
                object status = null;
                Type srcType = src.GetType();
                FieldInfo statusField = srcType.GetField("fileStatus");
                if (statusField != null) status = statusField.GetValue(src);
                if (status == null)
                {
                    PropertyInfo statusProp = srcType.GetProperty("fileStatus");
                    if (statusProp != null) status = statusProp.GetValue(src, null);
                }
                if (status == null) return null;
                object value = null;
                Type statusType = status.GetType();
                FieldInfo typeField = statusType.GetField("coordinateType");
                if (typeField != null) value = typeField.GetValue(status);
                if (value == null)
                {
                    PropertyInfo typeProp = statusType.GetProperty("coordinateType");
                    if (typeProp != null) value = typeProp.GetValue(status, null);
                }
                if (value == null) return null;
                return Convert.ToInt32(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Plain forward byte search from the given start, which is clamped to 0 when negative. For
        /// example, needle {2,3} in {1,2,3} from 0 gives 1; no match gives -1.
        /// </summary>
        private static int IndexOfBytes(byte[] hay, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i + needle.Length <= hay.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (hay[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Skips a string whose length is stored in 7-bit groups, low bits first, where a set high
        /// bit means another length byte follows. Bytes 0x85 0x01 give 5 | (1 &lt;&lt; 7) = 133, so
        /// the result is p + 2 + 133. The returned position is not checked against the array
        /// length.
        /// </summary>
        private static int SkipLengthPrefixedString(byte[] d, int p)
        {
            int len = 0;
            int shift = 0;
            while (p < d.Length)
            {
                byte b = d[p];
                p++;
                len |= (b & 127) << shift;
                if ((b & 128) == 0) break;
                shift += 7;
            }
            return p + len;
        }

        /// <summary>
        /// Copies len bytes starting at off into a new array; Buffer.BlockCopy throws when the
        /// range leaves d, so callers check bounds first.
        /// </summary>
        private static byte[] SubBytes(byte[] d, int off, int len)
        {
            byte[] result = new byte[len];
            Buffer.BlockCopy(d, off, result, 0, len);
            return result;
        }
    }
}
