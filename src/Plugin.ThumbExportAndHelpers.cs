/*
 * Turns game item list entries into data for an external script that talks to this plugin over
 * HTTP: PNG thumbnails read from asset bundles, and a JSON index of item metadata with optional
 * default colors and accessory parent keys. GetThumbPng caches encoded bytes per item and size and
 * updates shared success and failure counters plus the last error text. ExportThumbsCo walks a
 * prebuilt item list across frames, publishes progress and the finished index string through an
 * ExportJob, and signals job.Done on both success and failure. The remaining static helpers turn
 * query parameters into command lines, map clothes kinds and hair parts to list categories, read
 * and write members by reflection, deep-copy clothes and accessory data, and pick the target
 * character in the maker or in Studio.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using BepInEx;
using UnityEngine;
using AIChara;
using CharaCustom;  // CustomBase
using Illusion.Extensions;  // HasList
using ADV.Commands.Base;   // Manager.Command
using Studio;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Sideloader 的 GUID→zipmod 路径映射（反射取 Sideloader.ZipArchives）。未装/未取到则 false。</summary>
        static bool TryGetZipmodPath(string guid, out string zipPath)
        {
            zipPath = null;
            try
            {
                // Type.GetType with an assembly-qualified name returns null when that assembly is
                // not loaded, which makes the method report false without throwing.
                var t = Type.GetType("Sideloader.Sideloader, Sideloader");
                if (t == null) return false;
                var fld = t.GetField("ZipArchives", BindingFlags.Public | BindingFlags.Static);
                if (fld == null) return false;
                // The as-cast gives null if the field holds any other type, so an unexpected shape
                // also ends in false rather than an exception.
                var dict = fld.GetValue(null) as Dictionary<string, string>;
                if (dict == null) return false;
                return dict.TryGetValue(guid, out zipPath);
            }
            catch { return false; }
        }
        // --- 反射读字段/属性（Field/Property 可混）---
        static string MemberStr(object o, string name)
        {
            // Public fields are tried before properties; a missing member or a value that is not a
            // string both yield null.
            var ty = o.GetType();
            var f = ty.GetField(name);
            if (f != null) return f.GetValue(o) as string;
            var p = ty.GetProperty(name);
            return p != null ? p.GetValue(o, null) as string : null;
        }
        static int MemberInt(object o, string name)
        {
            var ty = o.GetType();
            var f = ty.GetField(name);
            // Convert.ToInt32 accepts any boxed numeric type, such as byte or long, and turns a
            // null value into 0; a missing member also gives 0.
            if (f != null) return Convert.ToInt32(f.GetValue(o));
            var p = ty.GetProperty(name);
            return p != null ? Convert.ToInt32(p.GetValue(o, null)) : 0;
        }

        /// <summary>取 thumbnail 小图 PNG（maxSize&lt;=0 全分辨率；缓存按 guid:cat:slot:size 键）。
        /// ThumbAB+ThumbTex 优先 → UI 兜底。</summary>
        byte[] GetThumbPng(ThumbItem it, int maxSize)
        {
            // The size is part of the key, so one item requested at 128 and at full resolution (0)
            // is cached twice, for example "guid:240:3:128" and "guid:240:3:0".
            string cacheKey = it.Guid + ":" + it.Cat + ":" + it.Slot + ":" + maxSize;
            byte[] hit;
            if (_thumbCache.TryGetValue(cacheKey, out hit)) return hit;

            // Sources are tried in order: the list-info thumbnail first, then the UI texture as a
            // fallback. Each tuple is bundle, asset name, and a tag that decides which success
            // counter is bumped.
            var srcs = new List<Tuple<string, string, string>>(2);
            if (!string.IsNullOrEmpty(it.ThumbAB) && !string.IsNullOrEmpty(it.ThumbTex))
                srcs.Add(Tuple.Create(it.ThumbAB, it.ThumbTex, "listinfo"));
            // UI 兜底（用 it.UiAB/it.UiTex 字段）
            if (!string.IsNullOrEmpty(it.UiAB) && !string.IsNullOrEmpty(it.UiTex))
                srcs.Add(Tuple.Create(it.UiAB, it.UiTex, "ui"));
            // With neither source pair filled in, nothing is loaded and only _failNoSrc is
            // counted.
            if (srcs.Count == 0) { _failNoSrc++; _lastThumbErr = "无ThumbAB/Tex且UI源亦空(" + it.Cat + "_" + it.Index + ")"; return null; }

            // The flags remember what kind of failure happened across all attempts, so the single
            // failure counter at the end can be chosen by priority.
            string triedErr = null; bool anyEx = false, anyEnc = false;
            foreach (var s in srcs)
            {
                string err;
                Texture2D tex = LoadThumbTex(s.Item1, s.Item2, out err);
                if (tex == null)
                {
                    triedErr = s.Item3 + "源 " + err + " (" + it.Cat + "_" + it.Index + ")";
                    // LoadThumbTex prefixes messages from caught exceptions with "LoadAsset异常",
                    // which is how a thrown load is told apart from a load that simply returned
                    // null.
                    if (err != null && err.Contains("异常")) anyEx = true;
                    continue;
                }
                byte[] png = EncodeThumbPng(tex, maxSize);
                if (png == null) { triedErr = "PNG编码失败(" + it.Cat + "_" + it.Index + ")"; anyEnc = true; continue; }
                // Only successes are cached, so a failed item is tried again on the next request.
                _thumbCache[cacheKey] = png;
                if (s.Item3 == "ui") _okUi++; else _okListinfo++;
                return png;
            }
            // Priority is exception, then encoding, then null load; for example, if the first
            // source threw and the second loaded but failed to encode, _failEx is the one
            // incremented.
            if (anyEx) _failEx++; else if (anyEnc) _failEncode++; else _failLoadNull++;
            _lastThumbErr = triedErr;
            return null;
        }

        static Texture2D LoadThumbTex(string ab, string texName, out string err)
        {
            err = null;
            // err is only set from a caught exception; a null result without an exception falls
            // through to the "empty" message, which names the bundle and asset.
            try { var tex = CommonLib.LoadAsset<Texture2D>(ab, texName, false, ""); if (tex != null) return tex; } catch (Exception e) { err = "LoadAsset异常: " + e.Message; }
            if (err == null) err = "LoadAsset空: " + ab + "/" + texName;
            return null;
        }
        static byte[] EncodeThumbPng(Texture2D tex, int maxSize)
        {
            int w = tex.width, h = tex.height;
            // Downscaling keeps the aspect ratio and never upscales; for example, 512x256 with
            // maxSize 128 gives fs = min(0.25, 0.5) = 0.25 and an output of 128x64. A maxSize of 0
            // or less keeps the source size.
            if (maxSize > 0 && (tex.width > maxSize || tex.height > maxSize))
            {
                float fs = Mathf.Min((float)maxSize / tex.width, (float)maxSize / tex.height);
                w = Mathf.Max(1, (int)(tex.width * fs)); h = Mathf.Max(1, (int)(tex.height * fs));
            }
            byte[] png = null;
            try
            {
                // Blitting into a temporary render texture both scales the image and lets
                // ReadPixels copy from the active render target, so the source texture itself does
                // not need to be CPU-readable.
                RenderTexture rt = RenderTexture.GetTemporary(w, h);
                // The previous active render target is saved here and restored in the finally
                // block, so other rendering is not left pointing at the temporary texture.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                try
                {
                    Graphics.Blit(tex, rt);
                    // The readback texture is destroyed after encoding; any exception in this
                    // sequence makes the method return null instead.
                    Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    outTex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                    outTex.Apply();
                    png = outTex.EncodeToPNG();
                    UnityEngine.Object.Destroy(outTex);
                }
                finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
            }
            catch { png = null; }
            return png;
        }

        // maker 默认色（可穿戴）：listinfo 绑的 prefab 根挂着 CmpClothes/CmpAccessory——
        // 不实例化；不能 LoadAsset<CmpClothes>（它是 MonoBehaviour 组件，bundle 里根本没有这种 asset）
        static string ReadDefaultsNoWear(ChaControl cha, int cat, int id, bool accessory)
        {
            try
            {
                // The category number comes straight from the caller's int; a missing list entry,
                // or a bundle or asset of empty or "0", means there is no prefab to inspect.
                ListInfoBase li = cha.lstCtrl.GetListInfo((ChaListDefine.CategoryNo)cat, id);
                if (li == null) return null;
                string bundle = li.GetInfo(ChaListDefine.KeyType.MainAB);
                string asset = li.GetInfo(ChaListDefine.KeyType.MainObj);
                if (string.IsNullOrEmpty(bundle) || bundle == "0" || string.IsNullOrEmpty(asset) || asset == "0") return null;

                // The prefab is only loaded, never instantiated, and GetComponentInChildren with
                // true also finds components on inactive children.
                GameObject root = CommonLib.LoadAsset<GameObject>(bundle, asset, false, null);
                if (root == null) return null;

                var sb = new StringBuilder("[");
                if (accessory)
                {
                    CmpAccessory cA = root.GetComponentInChildren<CmpAccessory>(true);
                    if (cA == null) return null;
                    // Accessories give up to four entries and stop at the first slot that is not
                    // in use; the fourth counts as in use only when rendAlpha has renderers. For
                    // example, useColor01 true and useColor02 false gives a one-element array, and
                    // useColor01 false gives "[]".
                    for (int i = 0; i < 4; i++)
                    {
                        bool useFlag = i == 0 ? cA.useColor01 : i == 1 ? cA.useColor02 : i == 2 ? cA.useColor03 : (cA.rendAlpha != null && cA.rendAlpha.Length > 0);
                        if (!useFlag) break;
                        Color col = i == 0 ? cA.defColor01 : i == 1 ? cA.defColor02 : i == 2 ? cA.defColor03 : cA.defColor04;
                        float gloss = i == 0 ? cA.defGlossPower01 : i == 1 ? cA.defGlossPower02 : i == 2 ? cA.defGlossPower03 : cA.defGlossPower04;
                        float mt = i == 0 ? cA.defMetallicPower01 : i == 1 ? cA.defMetallicPower02 : i == 2 ? cA.defMetallicPower03 : cA.defMetallicPower04;
                        if (i > 0) sb.Append(",");
                        AppendColor(sb, col, gloss, mt);
                    }
                }
                else
                {
                    CmpClothes cL = root.GetComponentInChildren<CmpClothes>(true);
                    if (cL == null) return null;
                    // Clothes always give exactly three entries, whatever the component's use
                    // flags say.
                    for (int i = 0; i < 3; i++)
                    {
                        Color col = i == 0 ? cL.defMainColor01 : i == 1 ? cL.defMainColor02 : cL.defMainColor03;
                        float gloss = i == 0 ? cL.defGloss01 : i == 1 ? cL.defGloss02 : cL.defGloss03;
                        float mt = i == 0 ? cL.defMetallic01 : i == 1 ? cL.defMetallic02 : cL.defMetallic03;
                        if (i > 0) sb.Append(",");
                        AppendColor(sb, col, gloss, mt);
                    }
                }
                sb.Append("]");
                return sb.ToString();
            }
            catch { return null; }
        }

        static void AppendColor(StringBuilder sb, Color c, float gloss, float metallic)
        {
            // Channels are scaled to 0–255 and truncated, so 0.5 becomes 127. Gloss and metallic
            // keep at most three decimals and use the invariant culture, so the separator is
            // always a dot and the output stays valid JSON.
            sb.Append("{\"r\":").Append((int)(c.r * 255f)).Append(",\"g\":").Append((int)(c.g * 255f))
              .Append(",\"b\":").Append((int)(c.b * 255f)).Append(",\"a\":").Append((int)(c.a * 255f))
              .Append(",\"gloss\":").Append(gloss.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(",\"metallic\":").Append(metallic.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("}");
        }

        // 插件零写盘（/exportthumbs fetch 路径）——只跑 index+colors+response；脚本端转给 /thumbsfetch 逐条拉图
        IEnumerator ExportThumbsCo(ChaControl cha, ExportJob job, string outDir, string scope)
        {
            List<ThumbItem> items;
            StringBuilder index;
            try
            {
                // Setup runs before the first yield; if it throws, the error is stored and Done is
                // set at once so the waiting caller is released.
                System.IO.Directory.CreateDirectory(outDir);
                items = BuildThumbIndex(cha, scope);
                index = new StringBuilder("{\n");
            }
            catch (Exception e) { job.Error = e; job.Done.Set(); yield break; }

            try
            {
                int okC = 0, n = 0;
                // Scope "native" skips every default-color read; any other scope reads them.
                bool needColors = scope != "native";
                // 衣服 240-247：index + 可选 colors
                for (int kind = 0; kind < 8; kind++)
                {
                    // Categories go in a fixed order (clothes 240–247, hair 300–303, accessories
                    // 351–363, then everything else), and index entries appear in that order.
                    int cat = 240 + kind;
                    // Each category loop yields a frame once more than 50 ms have passed since its
                    // last yield, and also after every 25 items, so a large list does not stall
                    // the game.
                    float ft = Time.realtimeSinceStartup;
                    foreach (var it in items)
                    {
                        if (it.Cat != cat) continue;
                        n++;
                        // Total counts the items visited so far, while Finished counts only
                        // successful color reads, not visited items.
                        job.Total = n; job.Finished = okC;
                        if (Time.realtimeSinceStartup - ft > 0.05f) { yield return null; ft = Time.realtimeSinceStartup; }
                        string colors = null;
                        if (needColors) { colors = ReadDefaultsNoWear(cha, cat, it.Index, false); if (colors != null) okC++; }
                        AppendIndex(index, it, colors, null);
                        if (n % 25 == 0) { job.Total = n; job.Finished = okC; Log(string.Format("[SlotCmd] [{0}] thumbs: {1} 件（色 {2} 成）", System.DateTime.Now.ToString("HH:mm:ss"), n, okC)); yield return null; }
                    }
                }
                // 头发 300-303：只写 index，不取色
                for (int hp = 0; hp < 4; hp++)
                {
                    int cat = 300 + hp;
                    float ft = Time.realtimeSinceStartup;
                    foreach (var it in items)
                    {
                        if (it.Cat != cat) continue;
                        n++;
                        job.Total = n; job.Finished = okC;
                        if (Time.realtimeSinceStartup - ft > 0.05f) { yield return null; ft = Time.realtimeSinceStartup; }
                        AppendIndex(index, it, null, null);
                        if (n % 25 == 0) { job.Total = n; job.Finished = okC; yield return null; }
                    }
                }
                // 饰品 351-363：colors + parentKey
                for (int cat = 351; cat <= 363; cat++)
                {
                    float ft = Time.realtimeSinceStartup;
                    foreach (var it in items)
                    {
                        if (it.Cat != cat) continue;
                        n++;
                        job.Total = n; job.Finished = okC;
                        if (Time.realtimeSinceStartup - ft > 0.05f) { yield return null; ft = Time.realtimeSinceStartup; }
                        string colors = null;
                        if (needColors) { colors = ReadDefaultsNoWear(cha, cat, it.Index, true); if (colors != null) okC++; }
                        string parentKey = null;
                        // The accessory parent key comes from list info; empty or "0" is left out,
                        // and lookup errors just omit it.
                        try { var li = cha.lstCtrl.GetListInfo((ChaListDefine.CategoryNo)cat, it.Index); string pk = li == null ? null : li.GetInfo(ChaListDefine.KeyType.Parent); if (!string.IsNullOrEmpty(pk) && pk != "0") parentKey = pk; } catch { }
                        AppendIndex(index, it, colors, parentKey);
                        if (n % 25 == 0) { job.Total = n; job.Finished = okC; yield return null; }
                    }
                }
                // This set mirrors the three loops above, so each remaining item is written
                // exactly once in the final pass.
                var processed = new HashSet<int>();
                for (int k = 0; k < 8; k++) processed.Add(240 + k);
                for (int hp = 0; hp < 4; hp++) processed.Add(300 + hp);
                for (int c = 351; c <= 363; c++) processed.Add(c);
                float ftMisc = Time.realtimeSinceStartup;
                foreach (var it in items)
                {
                    if (processed.Contains(it.Cat)) continue;
                    n++;
                    job.Total = n; job.Finished = okC;
                    if (Time.realtimeSinceStartup - ftMisc > 0.05f) { yield return null; ftMisc = Time.realtimeSinceStartup; }
                    string colors = null;
                    if (needColors) { bool acc = it.Cat >= 351 && it.Cat <= 363; colors = ReadDefaultsNoWear(cha, it.Cat, it.Index, acc); if (colors != null) okC++; }
                    AppendIndex(index, it, colors, null);
                    if (n % 25 == 0) { job.Total = n; job.Finished = okC; yield return null; }
                }
                job.Total = n; job.Finished = okC;

                // 去掉末项的 ",\n"
                if (index.Length > 2) index.Length -= 2;
                // Each entry ends with ",\n", so the trim above removes the separator after the
                // last one. With no items the builder holds only "{\n", nothing is trimmed, and
                // the result is an empty object.
                index.Append("\n}");

                // 元数据进响应返给 HTTP 线程；图由脚本端发 /thumbsfetch 逐条拉取
                job.Result = index.ToString();
                _itemsCache = items;
                Log(string.Format("[SlotCmd] [{0}] thumbs 元数据完成: {1} 件（色 {2} 成）——"
                    + "插件零写盘；索引走 /exportthumbs/result，图走 /thumbsfetch 由脚本落盘",
                    System.DateTime.Now.ToString("HH:mm:ss"), n, okC));
            }
            finally { job.Done.Set(); }
        }

        // ------------------------------------------------------------------
        // index.json 拼装
        // ------------------------------------------------------------------
        static void AppendIndex(StringBuilder sb, ThumbItem it, string colors, string parentKey)
        {
            // Entries are keyed "cat_index", for example "240_15". Null strings are written as
            // empty, and zipmod, colors and parentKey are left out when null. colors is inserted
            // as raw JSON, not escaped.
            sb.Append("\"").Append(it.Cat).Append("_").Append(it.Index).Append("\":{")
              .Append("\"name\":").Append(Json.Esc(it.Name == null ? "" : it.Name))
              .Append(",\"guid\":").Append(Json.Esc(it.Guid == null ? "" : it.Guid))
              .Append(",\"group\":").Append(Json.Esc(it.Group == null ? "" : it.Group))
              .Append(",\"catName\":").Append(Json.Esc(it.CatName == null ? "" : it.CatName))
              .Append(",\"slot\":").Append(it.Slot).Append(",\"local\":").Append(it.Index);
            if (it.ZipmodPath != null) sb.Append(",\"zipmod\":").Append(Json.Esc(it.ZipmodPath));
            if (colors != null) sb.Append(",\"colors\":").Append(colors);
            if (parentKey != null) sb.Append(",\"parentKey\":").Append(Json.Esc(parentKey));
            sb.Append("},\n");
        }

        // ------------------------------------------------------------------
        // 命令解析与辅助
        // ------------------------------------------------------------------
        internal static int ParseInt(string s, int def)
        {
            // Null, empty or non-numeric text returns the default, since int.TryParse reports
            // false for all of them.
            int v;
            return int.TryParse(s, out v) ? v : def;
        }

        internal static string BuildLineFromQuery(NameValueCollection q)
        {
            // op is matched case-insensitively, and an unknown or missing op yields an empty line.
            // For example, op=clothes, kind=2, id=15, colors=x gives "clothes 2 15 x"; a missing
            // id becomes -1 and a missing accessory type becomes ao_none.
            string op = (q["op"] ?? "").ToLowerInvariant();
            switch (op)
            {
                case "clothes": return "clothes " + ParseInt(q["kind"], 0) + " " + ParseInt(q["id"], -1) + ColorSuffix(q["colors"]);
                case "accessory": return "accessory " + ParseInt(q["slot"], 0) + " " + ParseInt(q["type"], (int)ChaListDefine.CategoryNo.ao_none) + " " + ParseInt(q["id"], -1) + ColorSuffix(q["colors"]);
                case "hair": return "hair " + ParseInt(q["part"], 0) + " " + ParseInt(q["id"], -1);
                default: return "";
            }
        }

        /// <summary>
        /// Colors are appended as given after a single space, with no parsing here.
        /// </summary>
        static string ColorSuffix(string colors) { return string.IsNullOrEmpty(colors) ? "" : " " + colors; }

        internal static ChaListDefine.CategoryNo ClothesCat(int sex, int kind)
        {
            // Sex 1 maps all eight kinds to female categories. Any other sex uses male categories,
            // which exist only for kinds 0, 1, 4 and 7, so sex 0 with kind 2 reaches the throw
            // below.
            if (sex == 1)
            {
                switch (kind)   // female
                {
                    case 0: return ChaListDefine.CategoryNo.co_top;
                    case 1: return ChaListDefine.CategoryNo.co_bot;
                    case 2: return ChaListDefine.CategoryNo.co_inner_t;
                    case 3: return ChaListDefine.CategoryNo.co_inner_b;
                    case 4: return ChaListDefine.CategoryNo.co_gloves;
                    case 5: return ChaListDefine.CategoryNo.co_panst;
                    case 6: return ChaListDefine.CategoryNo.co_socks;
                    case 7: return ChaListDefine.CategoryNo.co_shoes;
                }
            }
            else
            {
                switch (kind)   // male：只有 top / bot / gloves / shoes
                {
                    case 0: return ChaListDefine.CategoryNo.mo_top;
                    case 1: return ChaListDefine.CategoryNo.mo_bot;
                    case 4: return ChaListDefine.CategoryNo.mo_gloves;
                    case 7: return ChaListDefine.CategoryNo.mo_shoes;
                }
            }
            throw new Exception("invalid clothes kind for sex " + sex + ": " + kind);
        }

        internal static ChaListDefine.CategoryNo FindCat(params string[] names)
        {
            // Names are tried in order and the first matching enum field wins; if none matches,
            // the exception lists every name tried.
            var ty = typeof(ChaListDefine.CategoryNo);
            foreach (var n in names)
            {
                try
                {
                    var f = ty.GetField(n);
                    if (f != null) return (ChaListDefine.CategoryNo)f.GetValue(null);
                }
                catch { }
            }
            throw new Exception("CategoryNo 枚举找不到: " + string.Join("/", names));
        }

        internal static int GetIntMember(object obj, string name, int def = 0)
        {
            // A null object, a missing member or a failed conversion all return def instead of
            // throwing.
            if (obj == null) return def;
            try
            {
                var t = obj.GetType();
                var f = t.GetField(name);
                if (f != null) return Convert.ToInt32(f.GetValue(obj));
                var p = t.GetProperty(name);
                if (p != null) return Convert.ToInt32(p.GetValue(obj, null));
            }
            catch { }
            return def;
        }

        internal static ChaListDefine.CategoryNo HairCat(int part)
        {
            // 按几种命名惯例依次试 CategoryNo 字段名，都找不到则退回 300+part
            var catNames = new string[][]
            {
                new[] { "c_hairB",   "c_hairBack",  "c_hair_back"  },  // hairBack
                new[] { "c_hairF",   "c_hairFront", "c_hair_front" },  // hairFront
                new[] { "c_hairS",   "c_hairSide",  "c_hair_side"  },  // hairSide
                new[] { "c_hairO",   "c_hairOption", "c_hairExtension", "c_hairOpt" },  // hairOption
            };
            // Parts 0–3 try their name lists through FindCat. An out-of-range part, or one where
            // no name matches, falls back to the raw number; for example, part 1 becomes 301.
            if (part >= 0 && part < catNames.Length)
            {
                try
                {
                    return FindCat(catNames[part]);
                }
                catch { /* fallback to raw 300+part id below */ }
            }
            return (ChaListDefine.CategoryNo)(300 + part);
        }

        internal static Color ParseColor(string spec)
        {
            // Missing or unparsable components default to 1, so "0.5,0.2" gives (0.5, 0.2, 1, 1).
            // Parsing follows the current culture.
            var p = spec.Split(',');
            float r = p.Length > 0 ? ParseFloat(p[0], 1f) : 1f;
            float g = p.Length > 1 ? ParseFloat(p[1], 1f) : 1f;
            float b = p.Length > 2 ? ParseFloat(p[2], 1f) : 1f;
            float a = p.Length > 3 ? ParseFloat(p[3], 1f) : 1f;
            return new Color(r, g, b, a);
        }
        internal static float ParseFloat(string s, float def)
        {
            float v;
            // On failure float.TryParse leaves v at 0, so the explicit default is what the caller
            // gets.
            return float.TryParse(s, out v) ? v : def;
        }

        internal static int IndexOfBytes(byte[] hay, byte[] needle)
        {
            // Linear search returning the first match; an empty needle matches at 0, and a needle
            // longer than the haystack returns -1 without entering the loop.
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++)
                    if (hay[i + j] != needle[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        // 数值容错（反射拿到的字段可能是 byte/long 等，直接强转会 InvalidCastException）
        internal static float Fl(object o) { return Convert.ToSingle(o); }

        private static ChaFileAccessory.PartsInfo CloneAccPartsInfo(ChaFileAccessory.PartsInfo s)
        {
            // Scalars are copied directly, while addMove and every ColorInfo get new storage, so
            // edits to the copy do not reach the source's arrays.
            var p = new ChaFileAccessory.PartsInfo();
            p.type = s.type; p.id = s.id; p.parentKey = s.parentKey;
            p.hideCategory = s.hideCategory; p.hideTiming = s.hideTiming; p.noShake = s.noShake;
            if (s.addMove != null) p.addMove = (Vector3[,])s.addMove.Clone();
            // ChaFileAccessory.PartsInfo.ColorInfo 含 smoothnessPower（与 ChaFileClothes 的不同）
            if (s.colorInfo != null)
            {
                p.colorInfo = new ChaFileAccessory.PartsInfo.ColorInfo[s.colorInfo.Length];
                for (int i = 0; i < s.colorInfo.Length; i++)
                    p.colorInfo[i] = new ChaFileAccessory.PartsInfo.ColorInfo
                    {
                        color = s.colorInfo[i].color, glossPower = s.colorInfo[i].glossPower,
                        metallicPower = s.colorInfo[i].metallicPower,
                        smoothnessPower = s.colorInfo[i].smoothnessPower,
                    };
            }
            return p;
        }

        private static ChaFileClothes.PartsInfo CloneClothPartsInfo(ChaFileClothes.PartsInfo s)
        {
            var p = new ChaFileClothes.PartsInfo();
            // Copies id, each color entry including pattern and layout data, breakRate and a
            // cloned hideOpt array.
            p.id = s.id;
            // ChaFileClothes.PartsInfo.ColorInfo 无 smoothnessPower
            if (s.colorInfo != null)
            {
                p.colorInfo = new ChaFileClothes.PartsInfo.ColorInfo[s.colorInfo.Length];
                for (int i = 0; i < s.colorInfo.Length; i++)
                {
                    var a = s.colorInfo[i];
                    p.colorInfo[i] = new ChaFileClothes.PartsInfo.ColorInfo
                    {
                        baseColor = a.baseColor, glossPower = a.glossPower, metallicPower = a.metallicPower,
                        pattern = a.pattern, patternColor = a.patternColor, layout = a.layout, rotation = a.rotation,
                    };
                }
            }
            p.breakRate = s.breakRate;
            if (s.hideOpt != null) p.hideOpt = (bool[])s.hideOpt.Clone();
            return p;
        }

        internal static ChaFileClothes CloneClothes(ChaFileClothes s)
        {
            // Only the parts array is copied here; null entries stay null at the same positions.
            var c = new ChaFileClothes();
            if (s.parts != null)
            {
                c.parts = new ChaFileClothes.PartsInfo[s.parts.Length];
                for (int i = 0; i < s.parts.Length; i++)
                    c.parts[i] = s.parts[i] == null ? null : CloneClothPartsInfo(s.parts[i]);
            }
            return c;
        }

        internal static ChaFileAccessory CloneAccessory(ChaFileAccessory s)
        {
            var a = new ChaFileAccessory();
            if (s.parts != null)
            {
                // Slot positions are kept, including null slots, so accessory slot numbers line up
                // with the source.
                a.parts = new ChaFileAccessory.PartsInfo[s.parts.Length];
                for (int i = 0; i < s.parts.Length; i++)
                    a.parts[i] = s.parts[i] == null ? null : CloneAccPartsInfo(s.parts[i]);
            }
            return a;
        }

        internal static void ZeroClothesPart(object partsInfo)
        {
            // Clearing a clothes part only resets its id to 0; an accessory part also has its type
            // set to ao_none.
            SetIntMember(partsInfo, "id", 0);
        }
        internal static void ZeroAccessoryPart(object partsInfo)
        {
            SetIntMember(partsInfo, "type", (int)ChaListDefine.CategoryNo.ao_none);
            SetIntMember(partsInfo, "id", 0);
        }

        internal static void SetIntMember(object obj, string name, int val)
        {
            // Fields are tried before properties, and a missing member is silently ignored. The
            // value is assigned as a boxed int, so the member must accept an int.
            var t = obj.GetType();
            var f = t.GetField(name);
            if (f != null) { f.SetValue(obj, val); return; }
            var p = t.GetProperty(name);
            if (p != null) p.SetValue(obj, val, null);
        }
        internal static void SetBytesMember(object obj, string name, byte[] val)
        {
            var t = obj.GetType();
            // Same lookup order as SetIntMember, for byte-array members.
            var f = t.GetField(name);
            if (f != null) { f.SetValue(obj, val); return; }
            var p = t.GetProperty(name);
            if (p != null) p.SetValue(obj, val, null);
        }

        internal static object GetCmpComponent(ChaControl cha, string fieldName, int index)
        {
            FieldInfo fi;
            // The lock guards the shared name-to-FieldInfo cache. A null lookup is cached too, so
            // a missing name is not searched again but still throws below.
            lock (_cmpFieldCache)
            {
                if (!_cmpFieldCache.TryGetValue(fieldName, out fi))
                    _cmpFieldCache[fieldName] = fi = typeof(ChaControl).GetField(fieldName);
            }
            if (fi == null) throw new Exception("ChaControl has no field: " + fieldName);
            var arr = fi.GetValue(cha) as Array;
            // The field must hold an array and the index must be inside it; anything else throws
            // with the bad index.
            if (arr == null || index < 0 || index >= arr.Length)
                throw new Exception("bad cmp index: " + index);
            return arr.GetValue(index);
        }

        /// <summary>
        /// 把 Cmp 组件上的 defColor01-04 默认色写进 colorInfo[i].color（只取颜色，不取 useColor 标志）。
        /// </summary>
        internal static void CopyAccessoryDefaultColors(object cmp, ChaFileAccessory.PartsInfo pi)
        {
            var t = cmp.GetType();
            // defColor01–04 go into colorInfo[0–3]. Missing fields, non-Color values and indexes
            // past the colorInfo length are skipped. colorInfo itself must not be null.
            for (int i = 1; i <= 4; i++)
            {
                var col = t.GetField("defColor0" + i);
                if (col == null) continue;
                var cv = col.GetValue(cmp);
                if (cv is Color && (i - 1) < pi.colorInfo.Length) pi.colorInfo[i - 1].color = (Color)cv;
            }
        }

        internal static bool TryInvoke1(object target, string methodName, int arg)
        {
            try
            {
                // Only a public method taking exactly one int matches; false means either no such
                // method or an exception during the call.
                var m = target.GetType().GetMethod(methodName, new[] { typeof(int) });
                if (m == null) return false;
                m.Invoke(target, new object[] { arg });
                return true;
            }
            catch { return false; }
        }

        internal static string FullError(Exception ex)
        {
            Exception b;
            // The innermost exception is reported, and its stack trace is capped at 400 characters
            // to keep the message short.
            try { b = ex.GetBaseException(); } catch { b = ex; }
            var st = b.StackTrace ?? "";
            if (st.Length > 400) st = st.Substring(0, 400);
            return b.GetType().Name + ": " + b.Message + "\n" + st;
        }

        // ------------------------------------------------------------------
        // 目标角色：maker 优先；Studio 里先取选中角色，再取场景内全部角色
        internal ChaControl GetTarget(int index)
        {
            // In the maker the edited character is always returned and index is ignored.
            var customBase = CustomBase.Instance;
            if (customBase != null && customBase.chaCtrl != null) return customBase.chaCtrl;
            var studio = Studio.Studio.Instance;
            if (studio == null) throw new Exception("no target: not in maker or studio");
            var sceneCharas = new List<ChaControl>();
            var selectedCharas = new List<ChaControl>();
            try
            {
                // Failures while reading the selection or the scene are swallowed, so either list
                // may just stay empty.
                var nodes = studio.treeNodeCtrl.selectNodes;
                if (nodes != null)
                    foreach (var nd in nodes)
                    {
                        var oci = NodeToOCI(nd);
                        if (oci != null) selectedCharas.Add(oci.charInfo);
                    }
            }
            catch { }
            try
            {
                foreach (var pr in studio.dicInfo)
                {
                    var oci = pr.Value as OCIChar;
                    if (oci != null) sceneCharas.Add(oci.charInfo);
                }
            }
            catch { }
            // Selected characters take priority; an index past the end falls back to the first, so
            // index 2 with one selected character returns that character. With nothing selected
            // the same rule applies to all characters in the scene, and an empty scene throws.
            if (selectedCharas.Count > 0) return index < selectedCharas.Count ? selectedCharas[index] : selectedCharas[0];
            if (sceneCharas.Count == 0) throw new Exception("no character in scene"); return index < sceneCharas.Count ? sceneCharas[index] : sceneCharas[0];
        }
    }
}
