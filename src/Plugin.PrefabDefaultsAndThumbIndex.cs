/*
 * Builds JSON fragments and request responses for the character maker: default material values
 * read from clothing and hair prefabs, list-info key dumps, and thumbnail data. Prefab defaults
 * come from loading each item's main bundle and object named in its list info, then writing into a
 * caller-owned StringBuilder through AppendColor and DumpValue. The thumbnail side builds
 * ThumbItem records per category and resolves mod GUIDs through Sideloader's UniversalAutoResolver
 * by reflection, using a static cache that is built lazily. Export runs as one ExportJob guarded
 * by _thumbsGate: PrepareExportThumbs starts it on the main thread, PollExportThumbs reports
 * progress, and ServeThumbsResult returns its result once set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin
    {
        // ------- 预制体默认值：服装（三档颜色/花纹/光泽/金属度/布局/旋转）-------
        private static bool AppendPrefabClothesDefaults(StringBuilder sb, AIChara.ChaControl cha, int cat, int id, List<string> failed = null)
        {
            // Writes "id":{"0":{...},"1":{...},"2":{...}} for the three color slots of one
            // clothing item and returns true, or writes nothing and returns false when the prefab
            // or its CmpClothes can't be obtained. No leading comma is written, so the caller
            // separates entries.
            AIChara.CmpClothes clothes = null;
            try
            {
                // Both bundle and object names must be present and not "0" before loading; a
                // missing list info, a null load or any exception leaves clothes null.
                AIChara.ListInfoBase li = cha.lstCtrl.GetListInfo((AIChara.ChaListDefine.CategoryNo)cat, id);
                string ab = li != null ? li.GetInfo(AIChara.ChaListDefine.KeyType.MainAB) : null;
                string asset = li != null ? li.GetInfo(AIChara.ChaListDefine.KeyType.MainObj) : null;
                if (!string.IsNullOrEmpty(ab) && ab != "0" && !string.IsNullOrEmpty(asset) && asset != "0")
                {
                    GameObject go = CommonLib.LoadAsset<GameObject>(ab, asset, false, null);
                    // The search includes inactive children, so a component on a disabled object
                    // is still found.
                    if (go != null) clothes = go.GetComponentInChildren<AIChara.CmpClothes>(true);
                }
            }
            catch { }
            if (clothes == null)
            {
                // Failures are recorded as "cat/id", e.g. category 3 and id 12 give "3/12"; the
                // list is optional.
                if (failed != null) failed.Add(cat + "/" + id);
                return false;
            }
            sb.Append(Json.Esc(Convert.ToString(id))).Append(":{");
            for (int m = 0; m < 3; m++)
            {
                if (m > 0) sb.Append(',');
                sb.Append(Json.Esc(Convert.ToString(m))).Append(":{");
                // Slot m picks the 01, 02 or 03 set of default fields, and each of the seven
                // values below uses the same selection.
                Color baseColor = m == 0 ? clothes.defMainColor01 : m == 1 ? clothes.defMainColor02 : clothes.defMainColor03;
                Color patternColor = m == 0 ? clothes.defPatternColor01 : m == 1 ? clothes.defPatternColor02 : clothes.defPatternColor03;
                int pattern = m == 0 ? clothes.defPtnIndex01 : m == 1 ? clothes.defPtnIndex02 : clothes.defPtnIndex03;
                float gloss = m == 0 ? clothes.defGloss01 : m == 1 ? clothes.defGloss02 : clothes.defGloss03;
                float metallic = m == 0 ? clothes.defMetallic01 : m == 1 ? clothes.defMetallic02 : clothes.defMetallic03;
                Vector4 layout = m == 0 ? clothes.defLayout01 : m == 1 ? clothes.defLayout02 : clothes.defLayout03;
                float rotation = m == 0 ? clothes.defRotation01 : m == 1 ? clothes.defRotation02 : clothes.defRotation03;
                // Invariant culture keeps '.' as the decimal mark whatever the system locale;
                // "0.####" prints at most four decimals, e.g. 0.123456 becomes 0.1235 and 1.0
                // becomes 1.
                CultureInfo inv = CultureInfo.InvariantCulture;
                sb.Append("\"baseColor\":");
                AppendColor(sb, baseColor);
                sb.Append(",\"glossPower\":").Append(gloss.ToString("0.####", inv));
                sb.Append(",\"metallicPower\":").Append(metallic.ToString("0.####", inv));
                sb.Append(",\"pattern\":").Append(pattern);
                sb.Append(",\"patternColor\":");
                AppendColor(sb, patternColor);
                // 布局/旋转换算成界面滑块的 0~1 值
                sb.Append(",\"layout\":[")
                  .Append(Mathf.InverseLerp(20f, 1f, layout.x).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(20f, 1f, layout.y).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(-1f, 1f, layout.z).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(-1f, 1f, layout.w).ToString("0.####", inv)).Append(']');
                // Layout x and y were mapped from 20..1, so 20 gives 0, 1 gives 1 and 10.5 gives
                // 0.5; z, w and this rotation map from -1..1, so 0 gives 0.5. InverseLerp clamps,
                // so values outside a range become 0 or 1.
                sb.Append(",\"rotation\":").Append(Mathf.InverseLerp(-1f, 1f, rotation).ToString("0.####", inv));
                sb.Append('}');
            }
            sb.Append('}');
            return true;
        }

        // 反射读公开实例属性/字段
        private static object GetMember(object obj, string name)
        {
            // Public instance properties are tried before fields of the same name; null comes back
            // when neither exists or the member's value is null.
            Type t = obj.GetType();
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p != null) return p.GetValue(obj, null);
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            return f != null ? f.GetValue(obj) : null;
        }

        /// <summary>
        /// Writes the same keys as one slot of AppendPrefabClothesDefaults, but reads them by name
        /// from ci through GetMember and writes layout as raw values without the 0..1 mapping. Each
        /// cast needs the member to exist with exactly that type, otherwise it throws.
        /// </summary>
        private static void AppendClothesColorInfo(StringBuilder sb, Type colorInfoType, object ci)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            sb.Append("\"baseColor\":");
            AppendColor(sb, (Color)GetMember(ci, "baseColor"));
            sb.Append(",\"glossPower\":").Append(((float)GetMember(ci, "glossPower")).ToString("0.####", inv));
            sb.Append(",\"metallicPower\":").Append(((float)GetMember(ci, "metallicPower")).ToString("0.####", inv));
            sb.Append(",\"pattern\":").Append((int)GetMember(ci, "pattern"));
            sb.Append(",\"patternColor\":");
            AppendColor(sb, (Color)GetMember(ci, "patternColor"));
            sb.Append(",\"layout\":[");
            Vector4 layout = (Vector4)GetMember(ci, "layout");
            sb.Append(layout.x.ToString("0.####", inv)).Append(',')
              .Append(layout.y.ToString("0.####", inv)).Append(',')
              .Append(layout.z.ToString("0.####", inv)).Append(',')
              .Append(layout.w.ToString("0.####", inv)).Append(']');
            sb.Append(",\"rotation\":").Append(((float)GetMember(ci, "rotation")).ToString("0.####", inv));
        }

        // ------- 预制体默认值：头发（骨骼位移/旋转比例、饰品色、原始骨骼数据）-------
        private static bool AppendPrefabHairDefaults(StringBuilder sb, AIChara.ChaControl cha, int cat, int id, List<string> failed = null)
        {
            // Writes "id":{"bundles":[...],"acsColors":[...],"useMesh":...,"boneRaw":[...]} for
            // one hair item, loaded the same way as clothes; on failure nothing is written,
            // "cat/id" goes to failed and false is returned.
            AIChara.CmpHair hair = null;
            try
            {
                AIChara.ListInfoBase li = cha.lstCtrl.GetListInfo((AIChara.ChaListDefine.CategoryNo)cat, id);
                string ab = li != null ? li.GetInfo(AIChara.ChaListDefine.KeyType.MainAB) : null;
                string asset = li != null ? li.GetInfo(AIChara.ChaListDefine.KeyType.MainObj) : null;
                if (!string.IsNullOrEmpty(ab) && ab != "0" && !string.IsNullOrEmpty(asset) && asset != "0")
                {
                    GameObject go = CommonLib.LoadAsset<GameObject>(ab, asset, false, null);
                    if (go != null) hair = go.GetComponentInChildren<AIChara.CmpHair>(true);
                }
            }
            catch { }
            if (hair == null)
            {
                if (failed != null) failed.Add(cat + "/" + id);
                return false;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            sb.Append(Json.Esc(Convert.ToString(id))).Append(":{");
            sb.Append("\"bundles\":[");
            for (int i = 0; i < hair.boneInfo.Length; i++)
            {
                if (i > 0) sb.Append(',');
                AIChara.CmpHair.BoneInfo bi = hair.boneInfo[i];
                // Each bone gives where its base position and rotation sit within their min..max
                // range per axis, e.g. posMin.x -0.1, posMax.x 0.1 and basePos.x 0 give 0.5; an
                // axis whose min equals its max yields 0.
                sb.Append("{\"moveRate\":[")
                  .Append(Mathf.InverseLerp(bi.posMin.x, bi.posMax.x, bi.basePos.x).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(bi.posMin.y, bi.posMax.y, bi.basePos.y).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(bi.posMin.z, bi.posMax.z, bi.basePos.z).ToString("0.####", inv)).Append(']');
                sb.Append(",\"rotRate\":[")
                  .Append(Mathf.InverseLerp(bi.rotMin.x, bi.rotMax.x, bi.baseRot.x).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(bi.rotMin.y, bi.rotMax.y, bi.baseRot.y).ToString("0.####", inv)).Append(',')
                  .Append(Mathf.InverseLerp(bi.rotMin.z, bi.rotMax.z, bi.baseRot.z).ToString("0.####", inv)).Append(']');
                // noShake is written as false for every bone.
                sb.Append(",\"noShake\":false}");
            }
            sb.Append("],\"acsColors\":[");
            int colorCount = 0;
            Material mat = null;
            // Only the first accessory renderer's shared material is read; with no usable renderer
            // the color array stays empty.
            if (hair.rendAccessory != null && hair.rendAccessory.Length != 0 && hair.rendAccessory[0] != null)
                mat = hair.rendAccessory[0].sharedMaterial;
            if (mat != null)
            {
                // Colors are taken in this order and only for properties the material has, so
                // acsColors holds 0 to 3 entries, each with alpha forced to 1.
                foreach (string prop in new[] { "_Color", "_Color2", "_Color3" })
                {
                    if (!mat.HasProperty(prop)) continue;
                    if (colorCount > 0) sb.Append(',');
                    Color col = mat.GetColor(prop);
                    col.a = 1f;
                    AppendColor(sb, col);
                    colorCount++;
                }
            }
            sb.Append("],\"useMesh\":").Append(hair.useMesh ? "true" : "false");
            // boneRaw repeats, in the same bone order as bundles, the unconverted values each rate
            // was computed from.
            sb.Append(",\"boneRaw\":[");
            for (int i = 0; i < hair.boneInfo.Length; i++)
            {
                if (i > 0) sb.Append(',');
                AIChara.CmpHair.BoneInfo bi = hair.boneInfo[i];
                sb.Append("{\"basePos\":");
                DumpValue(sb, bi.basePos, 0);
                sb.Append(",\"baseRot\":");
                DumpValue(sb, bi.baseRot, 0);
                sb.Append(",\"posMin\":");
                DumpValue(sb, bi.posMin, 0);
                sb.Append(",\"posMax\":");
                DumpValue(sb, bi.posMax, 0);
                sb.Append(",\"rotMin\":");
                DumpValue(sb, bi.rotMin, 0);
                sb.Append(",\"rotMax\":");
                DumpValue(sb, bi.rotMax, 0);
                sb.Append('}');
            }
            sb.Append("]}");
            return true;
        }

        // 任意值转 JSON（向量/颜色为数组，枚举为整数，对象最多递归 6 层）
        private static void DumpValue(StringBuilder sb, object v, int depth)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Null becomes null. The order of the tests below matters: colors and vectors are
            // matched first, floats and doubles before the IsPrimitive branch, and lists and
            // dictionaries before the reflective object branch.
            if (v == null) { sb.Append("null"); return; }
            Type t = v.GetType();
            if (v is Color)
            {
                Color c = (Color)v;
                sb.Append('[').Append(c.r.ToString("0.####", inv)).Append(',').Append(c.g.ToString("0.####", inv))
                  .Append(',').Append(c.b.ToString("0.####", inv)).Append(',').Append(c.a.ToString("0.####", inv)).Append(']');
            }
            else if (v is Vector2)
            {
                Vector2 v2 = (Vector2)v;
                sb.Append('[').Append(v2.x.ToString("0.####", inv)).Append(',').Append(v2.y.ToString("0.####", inv)).Append(']');
            }
            else if (v is Vector3)
            {
                Vector3 v3 = (Vector3)v;
                sb.Append('[').Append(v3.x.ToString("0.####", inv)).Append(',').Append(v3.y.ToString("0.####", inv))
                  .Append(',').Append(v3.z.ToString("0.####", inv)).Append(']');
            }
            else if (v is Vector4)
            {
                Vector4 v4 = (Vector4)v;
                sb.Append('[').Append(v4.x.ToString("0.####", inv)).Append(',').Append(v4.y.ToString("0.####", inv))
                  .Append(',').Append(v4.z.ToString("0.####", inv)).Append(',').Append(v4.w.ToString("0.####", inv)).Append(']');
            }
            else if (t.IsEnum)
            {
                // Enums are written as their integer value, not their name.
                sb.Append(Convert.ToInt32(v));
            }
            else if (v is float || v is double)
            {
                double d = Convert.ToDouble(v);
                // NaN and infinity have no JSON form, so they are written as 0.
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("0");
                else sb.Append(d.ToString("0.####", inv));
            }
            else if (v is bool)
            {
                sb.Append((bool)v ? "true" : "false");
            }
            else if (v is string)
            {
                sb.Append(Json.Esc((string)v));
            }
            else if (t.IsPrimitive)
            {
                // Remaining primitives such as int, long or byte use invariant formatting.
                sb.Append(Convert.ToString(v, inv));
            }
            else if (v is IList)
            {
                // Lists and dictionaries recurse with depth + 1 but never test depth themselves;
                // only the object branch below stops at 6.
                sb.Append('[');
                bool first = true;
                foreach (object o in (IList)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    DumpValue(sb, o, depth + 1);
                }
                sb.Append(']');
            }
            else if (v is IDictionary)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry de in (IDictionary)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Dictionary keys are converted to strings, so an int key 3 becomes "3".
                    sb.Append(Json.Esc(Convert.ToString(de.Key)));
                    sb.Append(':');
                    DumpValue(sb, de.Value, depth + 1);
                }
                sb.Append('}');
            }
            else if (depth >= 6)
            {
                // At depth 6 or more an object is written as its ToString text inside a JSON
                // string instead of being expanded.
                sb.Append(Json.Esc(Convert.ToString(v)));
            }
            else
            {
                // Public instance fields come first, then readable non-indexed properties; a
                // member whose read throws is skipped without leaving a stray comma, since first
                // is cleared only after a value was read.
                sb.Append('{');
                bool first = true;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    object fv;
                    try { fv = f.GetValue(v); }
                    catch { continue; }
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Json.Esc(f.Name)).Append(':');
                    DumpValue(sb, fv, depth + 1);
                }
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
                    object pv;
                    try { pv = p.GetValue(v, null); }
                    catch { continue; }
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Json.Esc(p.Name)).Append(':');
                    DumpValue(sb, pv, depth + 1);
                }
                sb.Append('}');
            }
        }

        // listinfo 全部非空键（按 KeyType 名输出）
        private static void AppendListInfoKeys(StringBuilder sb, AIChara.ListInfoBase li)
        {
            // Output is keyed by KeyType names in enum order; values that are empty, "0" or whose
            // lookup throws are omitted, so an entry with no keys gives {}.
            sb.Append('{');
            bool first = true;
            foreach (object o in Enum.GetValues(typeof(AIChara.ChaListDefine.KeyType)))
            {
                AIChara.ChaListDefine.KeyType key = (AIChara.ChaListDefine.KeyType)o;
                string v;
                try { v = li.GetInfo(key); }
                catch { continue; }
                if (string.IsNullOrEmpty(v) || v == "0") continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Json.Esc(key.ToString())).Append(':').Append(Json.Esc(v));
            }
            sb.Append('}');
        }

        /// <summary>
        /// Writes [r,g,b,a] with up to four decimals each, e.g. (1, 0.5, 0, 1) gives [1,0.5,0,1].
        /// </summary>
        private static void AppendColor(StringBuilder sb, Color c)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            sb.Append('[').Append(c.r.ToString("0.####", inv)).Append(',').Append(c.g.ToString("0.####", inv))
              .Append(',').Append(c.b.ToString("0.####", inv)).Append(',').Append(c.a.ToString("0.####", inv)).Append(']');
        }

        // ---------------- 工具 ----------------
        private static string Ts() { return DateTime.Now.ToString("HH:mm:ss"); }

        // /thumbsfetch：按客户端点名的一批 (cat,id) 供图，条目取自 _itemsCache
        private string ServeThumbsFetch(string catS, string idsS)
        {
            // Returns {"<id>":"<base64 png>",...,"_stat":{...}} for the requested ids of one
            // category; any exception, including a non-numeric catS, becomes Json.Err.
            try
            {
                int cat = int.Parse(catS);
                HashSet<int> want = new HashSet<int>();
                // Ids are comma separated; blanks and non-numbers are dropped and repeats
                // collapse, e.g. "3, 5,x,5" gives {3,5} and want 2; a null idsS requests nothing.
                foreach (string s in (idsS ?? "").Split(new[] { ',' }))
                {
                    int v; if (int.TryParse(s.Trim(), out v)) want.Add(v);
                }
                List<ThumbItem> items = _itemsCache;
                if (items == null) return Json.Err("条目缓存为空——请先跑 /exportthumbs/start 完成 sweep 再拉图");

                // The shared counters are copied before the loop, and _stat and the log report
                // each one's change since then, i.e. what moved during this call.
                int fNoSrc = _failNoSrc, fLoadNull = _failLoadNull, fEx = _failEx, fEnc = _failEncode;
                int oLi = _okListinfo, oUi = _okUi;
                StringBuilder sb = new StringBuilder("{");
                int n = 0, matched = 0;
                foreach (ThumbItem it in items)
                {
                    // matched counts requested items found in the cache for this category, before
                    // any image work.
                    if (it.Cat != cat || !want.Contains(it.Index)) continue;
                    matched++;
                    byte[] png = GetThumbPng(it, 512);
                    // Items whose image comes back null count in matched but get no entry, so hit
                    // can be lower than matched.
                    if (png == null) continue;
                    if (n++ > 0) sb.Append(",");
                    sb.Append("\"").Append(it.Index).Append("\":\"")
                      .Append(Convert.ToBase64String(png)).Append("\"");
                }
                string err = _lastThumbErr ?? "";
                // A comma before "_stat" is needed only when at least one image entry was written.
                if (n > 0) sb.Append(",");
                sb.Append("\"_stat\":{")
                  .Append("\"want\":").Append(want.Count)        // 客户端点名要的件数
                  .Append(",\"matched\":").Append(matched)       // 缓存条目里实有的件数
                  .Append(",\"hit\":").Append(n)                 // 本次真正拿到图的张数
                  .Append(",\"noSrc\":").Append(_failNoSrc - fNoSrc)
                  .Append(",\"loadNull\":").Append(_failLoadNull - fLoadNull)
                  .Append(",\"ex\":").Append(_failEx - fEx)
                  .Append(",\"enc\":").Append(_failEncode - fEnc)
                  .Append(",\"srcListinfo\":").Append(_okListinfo - oLi)
                  .Append(",\"srcUi\":").Append(_okUi - oUi)
                  .Append(",\"lastErr\":").Append(Json.Esc(err)).Append("}");
                sb.Append("}");
                // The latest error text is added to the log line only when some matched item
                // produced no image.
                Log(string.Format("[SlotCmd] thumbsfetch cat={0}: {1}/{2} 成（无源 {3} 加载空 {4} 异常 {5} 编码 {6}｜listinfo源 {7} ui源 {8}）{9}",
                    cat, n, matched, _failNoSrc - fNoSrc, _failLoadNull - fLoadNull,
                    _failEx - fEx, _failEncode - fEnc, _okListinfo - oLi, _okUi - oUi,
                    n < matched ? " 最近原因: " + err : ""));
                return sb.ToString();
            }
            catch (Exception e) { return Json.Err(FullError(e)); }
        }

        // ------- 配置数据导出（onLoad）-------
        private string ServeListInfoDump(string catS, string idS)
        {
            try
            {
                // Both arguments must parse as integers and character 0 must be available,
                // otherwise error JSON is returned.
                int cat = int.Parse(catS), id = int.Parse(idS);
                AIChara.ChaControl cha = GetTarget(0);
                if (cha == null) return Json.Err("非捏人界面");
                AIChara.ListInfoBase li = cha.lstCtrl.GetListInfo((AIChara.ChaListDefine.CategoryNo)cat, id);
                if (li == null) return Json.Err("无此件 listinfo: " + cat + "/" + id);
                StringBuilder sb = new StringBuilder("{\"keys\":{");
                bool first = true;
                // Key types are probed by number from 0 to 255 instead of by enum name, so output
                // keys are numbers and codes missing from the enum are still tried; lookups that
                // throw or give empty or "0" are skipped.
                for (int k = 0; k < 256; k++)
                {
                    string v;
                    try { v = li.GetInfo((AIChara.ChaListDefine.KeyType)k); }
                    catch { continue; }
                    if (string.IsNullOrEmpty(v) || v == "0") continue;
                    if (!first) sb.Append(','); first = false;
                    sb.Append('"').Append(k).Append("\":").Append(Json.Esc(v));
                }
                sb.Append("},\"ui\":");
                string uiAB = null, uiTex = null;
                try
                {
                    // The category's selection list is searched for the first entry with this id;
                    // with no match, assetBundle and assetName are written as empty strings.
                    List<CharaCustom.CustomSelectInfo> lists = CharaCustom.CvsBase.CreateSelectList((AIChara.ChaListDefine.CategoryNo)cat, AIChara.ChaListDefine.KeyType.Unknown);
                    if (lists != null) foreach (CharaCustom.CustomSelectInfo si in lists) if (si.id == id) { uiAB = si.assetBundle; uiTex = si.assetName; break; }
                }
                catch (Exception ex) { return Json.Err("CreateSelectList 异常: " + ex.Message); }
                sb.Append("{\"assetBundle\":").Append(Json.Esc(uiAB ?? "")).Append(",\"assetName\":").Append(Json.Esc(uiTex ?? "")).Append("}");
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception e) { return Json.Err(FullError(e)); }
        }

        // /thumbsresult：异步导出完成后取结果
        private string ServeThumbsResult()
        {
            // Returns the job's Result, or an error when there is no job or Result is still null.
            if (_thumbsJob == null) return Json.Err("无任务");
            return _thumbsJob.Result ?? Json.Err("任务未完成或无数据");
        }

        // ---------------- /exportthumbs ----------------
        // 启动异步导出（立即返回，避免重渲染超时）
        private string PrepareExportThumbs(string dir, string scope)
        {
            try
            {
                ExportJob job;
                // Checking and replacing _thumbsJob under the lock keeps at most one unfinished
                // job, and the new job is stored before its coroutine starts, so a second call
                // arriving meanwhile is refused.
                lock (_thumbsGate)
                {
                    if (_thumbsJob != null && !_thumbsJob.Done.IsSet)
                        return Json.Err("已有导出任务进行中");
                    AIChara.ChaControl c = GetTarget(0);
                    if (c == null) return Json.Err("非捏人界面");
                    job = new ExportJob();
                    _thumbsJob = job;
                    Log("[SlotCmd] [" + Ts() + "] thumbs: 任务已创建（异步排队 scope=" + scope + "），目标角色=" + c.chaFile.parameter.fullname);
                }
                // The target is fetched again outside the lock and captured by the queued action
                // together with job, dir and scope.
                AIChara.ChaControl cc = GetTarget(0);
                // 协程必须在游戏主线程启动，交给主线程队列执行
                Enqueue(() => {
                    try
                    {
                        Log("[SlotCmd] [" + Ts() + "] thumbs: 协程启动（主线程）dir=" + dir + " scope=" + scope);
                        StartCoroutine(ExportThumbsCo(cc, job, dir, scope));
                    }
                    catch (Exception ex)
                    {
                        // When the coroutine can't start, the job is marked done with the error,
                        // so polls report it and a new export may begin.
                        job.Error = ex;
                        job.Done.Set();
                        LogWarn("[SlotCmd] thumbs: 协程启动异常\n" + FullError(ex));
                    }
                    return "";
                });
                // Null on success tells the caller to send its own asynchronous reply; error JSON
                // comes back only when setup fails.
                return null; // 信号：调用方自行回异步 JSON
            }
            catch (Exception e) { return Json.Err(FullError(e)); }
        }

        // /exportthumbspoll
        private string PollExportThumbs()
        {
            // Reads done, total, finished and the error message (empty when none) from the current
            // job without waiting for it.
            if (_thumbsJob == null) return "{\"ok\":false,\"error\":\"无任务\"}";
            return "{\"ok\":true,\"done\":" + (_thumbsJob.Done.IsSet ? "true" : "false")
                 + ",\"total\":" + _thumbsJob.Total + ",\"finished\":" + _thumbsJob.Finished
                 + ",\"error\":" + Json.Esc(_thumbsJob.Error != null ? _thumbsJob.Error.Message : "") + "}";
        }

        // ---------------- 条目索引 ----------------
        // scope=native：只游戏内建件（Name 以 U+180E 结尾，跳过 KeyType 5 == 99）
        // scope=mods：只要 UAR 解到来源包的件
        // 其余：全部，UAR 解不到的记为游戏内建
        private static List<ThumbItem> BuildThumbIndex(AIChara.ChaControl cha, string scope)
        {
            // Collects one ThumbItem per list-info entry across ThumbCats, whose tuples give
            // category number, group and category name. A category whose info lookup fails is
            // skipped, a failed selection list only leaves UiAB and UiTex null, and an entry that
            // throws is dropped.
            List<ThumbItem> outList = new List<ThumbItem>();
            foreach (Tuple<int, string, string> cd in ThumbCats)
            {
                int cat = cd.Item1;
                Dictionary<int, AIChara.ListInfoBase> d = null;
                try { d = cha.lstCtrl.GetCategoryInfo((AIChara.ChaListDefine.CategoryNo)cat); } catch { }
                if (d == null) continue;
                Dictionary<int, Tuple<string, string>> uiMap = null;
                try
                {
                    List<CharaCustom.CustomSelectInfo> lists = CharaCustom.CvsBase.CreateSelectList(
                        (AIChara.ChaListDefine.CategoryNo)cat, AIChara.ChaListDefine.KeyType.Unknown);
                    if (lists != null)
                    {
                        // A later entry with the same id replaces an earlier one in the map.
                        uiMap = new Dictionary<int, Tuple<string, string>>();
                        foreach (CharaCustom.CustomSelectInfo si in lists)
                            uiMap[si.id] = Tuple.Create(si.assetBundle, si.assetName);
                    }
                }
                catch { }
                foreach (KeyValuePair<int, AIChara.ListInfoBase> kv in d)
                {
                    try
                    {
                        AIChara.ListInfoBase info = kv.Value;
                        string name8 = info.GetInfo((AIChara.ChaListDefine.KeyType)8);
                        string name6 = info.GetInfo(AIChara.ChaListDefine.KeyType.Name);
                        // The display name prefers key type 8, then Name; null or "0" falls
                        // through, and with neither the name stays null.
                        string name = name8 != null && name8 != "0" ? name8 : name6 != null && name6 != "0" ? name6 : null;

                        // 按 scope 取 guid/slot
                        string guid; int uarSlot;
                        if (scope == "native")
                        {
                            if (info.GetInfoInt(AIChara.ChaListDefine.KeyType.Possess) == 99) continue;
                            string nm = info.Name;
                            if (nm == null || !nm.EndsWith("\u180E")) continue;
                            // In native scope the entry's Name fills in a missing display name,
                            // and the slot is the list id itself.
                            if (name == null) name = nm;
                            guid = BaseGameGuid; uarSlot = kv.Key;
                        }
                        else
                        {
                            // Otherwise an entry that UAR can't resolve, or resolves without a
                            // GUID, counts as base game with its local id as slot, and mods scope
                            // then drops it.
                            UarSlot u = ResolveSlot(cat, kv.Key);
                            guid = (u != null && !string.IsNullOrEmpty(u.Guid)) ? u.Guid : BaseGameGuid;
                            uarSlot = u != null ? u.Slot : kv.Key;
                            if (scope == "mods" && guid == BaseGameGuid) continue;
                        }

                        // "0" is turned into null for both thumbnail fields; a zipmod path is
                        // looked up only for non-base GUIDs, so base items keep ZipmodPath null.
                        string tex = info.GetInfo(AIChara.ChaListDefine.KeyType.ThumbTex);
                        if (tex == "0") tex = null;
                        string thumbAB = info.GetInfo(AIChara.ChaListDefine.KeyType.ThumbAB);
                        if (thumbAB == "0") thumbAB = null;
                        string zip = null;
                        if (guid != BaseGameGuid) TryGetZipmodPath(guid, out zip);
                        string uiAB = null, uiTex = null;
                        if (uiMap != null) { Tuple<string, string> u2; if (uiMap.TryGetValue(kv.Key, out u2)) { uiAB = u2.Item1; uiTex = u2.Item2; } }
                        outList.Add(new ThumbItem { Guid = guid, Cat = cat, Index = kv.Key, Slot = uarSlot, Name = name,
                            Group = cd.Item2, CatName = cd.Item3, ThumbAB = thumbAB, ThumbTex = tex, UiAB = uiAB, UiTex = uiTex, ZipmodPath = zip });
                    }
                    catch { }
                }
            }
            return outList;
        }

        // Sideloader UAR 映射：解不到返回 null
        private static UarSlot ResolveSlot(int cat, int localId)
        {
            try
            {
                // Keys look like "3:17" for category 3, local id 17. Once _uarCache exists it
                // alone answers, so TryGetResolutionInfo runs only until the first cache build;
                // after that a cache miss returns null.
                string key = cat + ":" + localId;
                if (_uarCache != null) { UarSlot u; return _uarCache.TryGetValue(key, out u) ? u : null; }
                // The type is found by assembly-qualified name, so without the Sideloader assembly
                // loaded nothing resolves.
                Type t = Type.GetType("Sideloader.AutoResolver.UniversalAutoResolver, Sideloader");
                if (t == null) return null;
                MethodInfo mi = t.GetMethod("TryGetResolutionInfo", new[] { typeof(AIChara.ChaListDefine.CategoryNo), typeof(int) });
                if (mi != null)
                {
                    object info = mi.Invoke(null, new object[] { (AIChara.ChaListDefine.CategoryNo)cat, localId });
                    if (info != null) return new UarSlot { Guid = MemberStr(info, "GUID"), Slot = MemberInt(info, "Slot") };
                }
                // 首查不命中：建一次全集缓存后再查
                BuildUarCache(t);
                if (_uarCache != null) { UarSlot u; return _uarCache.TryGetValue(key, out u) ? u : null; }
                return null;
            }
            catch { return null; }
        }

        // 一次性反射全部 UAR 映射，"cat:localId" -> (guid,slot)
        private static void BuildUarCache(Type t)
        {
            // A new dictionary replaces any earlier cache. Every static field and readable static
            // property of the type, public or not, is passed to feed, and values that aren't
            // enumerable are ignored.
            _uarCache = new Dictionary<string, UarSlot>();
            BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
            Action<object> feed = coll =>
            {
                IEnumerable en = coll as IEnumerable; if (en == null) return;
                foreach (object o in en)
                {
                    try
                    {
                        // Elements without a GUID are skipped; the key is Category:LocalSlot, the
                        // first element seen for a key is kept, and a read error skips only that
                        // element.
                        string g = MemberStr(o, "GUID"); if (string.IsNullOrEmpty(g)) continue;
                        string k = MemberInt(o, "Category") + ":" + MemberInt(o, "LocalSlot");
                        if (!_uarCache.ContainsKey(k)) _uarCache[k] = new UarSlot { Guid = g, Slot = MemberInt(o, "Slot") };
                    }
                    catch { }
                }
            };
            foreach (FieldInfo f in t.GetFields(flags)) feed(f.GetValue(null));
            foreach (PropertyInfo p in t.GetProperties(flags)) if (p.CanRead) feed(p.GetValue(null, null));
            Log(string.Format("[SlotCmd] thumbs: UAR 缓存已建 {0} 条", _uarCache.Count));
        }
    }
}
