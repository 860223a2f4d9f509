/*
 * Runs a long export of per-item default values as a coroutine, and answers start, poll and result
 * requests against one shared export job. StartExportDefaults creates the job and queues a Job
 * whose Fire delegate starts ExportDefaultsCo. PollExportDefaults reports the job's counters, and
 * ExportDefaultsResult returns the finished JSON once the job's Done event is set. The coroutine
 * saves the target character to a backup file, enumerates list categories to size the progress
 * total, then builds one large JSON string section by section. Its finally block reloads the
 * backup and sets Done whether or not the build completed, so Result stays null after an
 * exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using AIChara;
using CharaCustom;
using Studio;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sets status, content type and length, writes the whole array and closes the output
        /// stream. Any exception on the way, including one from a null array at data.Length, is
        /// only logged as a warning and never reaches the caller.
        /// </summary>
        private void SafeWriteBin(System.Net.HttpListenerContext ctx, int code, byte[] data, string mime)
        {
            try
            {
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = mime;
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex) { LogWarn("[SlotCmd] http: 响应发送失败: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Reads the configured wait from the static _instance. A null config entry gives 1 second,
        /// and any exception while reading, including a null _instance, also falls back to 1
        /// second.
        /// </summary>
        private static float WaitSeconds
        {
            get
            {
                try { return _instance._camWait != null ? _instance._camWait.Value : 1f; }
                catch { return 1f; }
            }
        }

        /// <summary>
        /// The maker check comes first and needs both the CustomBase singleton and its character
        /// control. Only after that fails does a Studio instance make the scene "studio"; anything
        /// else is "other".
        /// </summary>
        internal string DetectScene()
        {
            var cc = Singleton<CustomBase>.Instance;
            if (cc != null && cc.chaCtrl != null) return "maker";
            var st = Singleton<global::Studio.Studio>.Instance;
            if (st != null) return "studio";
            return "other";
        }

        internal string StartExportDefaults(bool all = false)
        {
            // A second start is refused only while the previous job's Done is unset. A finished
            // job, successful or failed, is replaced here and its result discarded.
            if (_exportJob != null && !_exportJob.Done.IsSet)
                return Json.Err("export already running（finished=" + _exportJob.Finished + "/" + _exportJob.Total + "）");
            // The local copy is what the closure captures, so the queued work keeps writing to
            // this job even if _exportJob is replaced later. A poll right after start already sees
            // this job with zero counters.
            _exportJob = new ExportJob { All = all };
            var job = _exportJob;
            _jobs.Enqueue(new Job { Fire = () =>
            {
                try
                {
                    // If GetTarget or the coroutine start throws, the error is stored and Done is
                    // set, so ExportDefaultsResult reports the failure and polls stop waiting.
                    var cha = GetTarget(0);
                    StartCoroutine(ExportDefaultsCo(cha, job));
                }
                catch (Exception ex) { job.Error = ex; job.Done.Set(); }
            }});
            // Returns as soon as the work is queued; completion is only visible through
            // PollExportDefaults.
            return Json.Ok(new Dictionary<string, object> { ["started"] = true });
        }

        internal string PollExportDefaults()
        {
            var j = _exportJob;
            if (j == null) return Json.Err("no export started");
            // "done" carries the processed-item counter and "finished" carries the Done flag.
            // Total keeps growing while the coroutine enumerates categories, so an early poll can
            // show a smaller total than the final one.
            return Json.Ok(new Dictionary<string, object>
                { ["done"] = j.Finished, ["total"] = j.Total, ["finished"] = j.Done.IsSet });
        }

        internal string ExportDefaultsResult()
        {
            var j = _exportJob;
            // The checks run in order: not yet done, then a stored exception, then a missing
            // result. Error is set only by the queued delegate, so a null Result means the
            // coroutine body threw before its final assignment.
            if (j == null || !j.Done.IsSet) return Json.Err("export not finished");
            if (j.Error != null) return Json.Err(FullError(j.Error));
            if (j.Result == null) return Json.Err("导出中断（协程异常，完整堆栈见游戏日志）；角色已尽力还原");
            return j.Result;
        }

        private static object GetLstCtrl(ChaControl cha)
        {
            // Reads lstCtrl by reflection, public or not. Returns null when the property is absent
            // or its getter throws.
            var pi = typeof(ChaControl).GetProperty("lstCtrl", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pi == null) return null;
            try { return pi.GetValue(cha, null); } catch { return null; }
        }

        /// <summary>
        /// Collects (id, name) pairs from one list category through reflection on GetCategoryInfo
        /// and on each entry's GetInfoInt and Name. An id is kept if it is above 0, or if it is
        /// exactly 0 and allowIdZero is set. Unless all is set, the name must also end with the
        /// marker character. For example, ids 5, 0 and 2 with allowIdZero false and matching names
        /// give [2, 5]. An entry that throws anywhere is skipped silently.
        /// </summary>
        private static List<KeyValuePair<int, string>> EnumVanillaItems(ChaControl cha, ChaListDefine.CategoryNo cat, bool all = false, bool allowIdZero = false)
        {
            var list = new List<KeyValuePair<int, string>>();
            var lst = GetLstCtrl(cha);
            if (lst == null) { LogWarn("[SlotCmd] exportdefaults: lstCtrl 取不到"); return list; }
            var mi = lst.GetType().GetMethod("GetCategoryInfo", new Type[] { typeof(ChaListDefine.CategoryNo) });
            if (mi == null) return list;
            var dict = mi.Invoke(lst, new object[] { cat }) as System.Collections.IDictionary;
            if (dict == null) return list;
            foreach (System.Collections.DictionaryEntry de in dict)
            {
                try
                {
                    var li = de.Value;
                    int id = Convert.ToInt32(de.Key);
                    var lt = li.GetType();
                    var mGet = lt.GetMethod("GetInfoInt", new Type[] { typeof(ChaListDefine.KeyType) });
                    // Entries whose Possess value equals 99 are skipped outright, before the id
                    // and name checks.
                    if (mGet != null && Convert.ToInt32(mGet.Invoke(li, new object[] { ChaListDefine.KeyType.Possess })) == 99) continue;
                    // The name is tried first as a property, then as a field, then as an empty
                    // string, so EndsWith never sees null.
                    string name = (lt.GetProperty("Name") != null ? lt.GetProperty("Name").GetValue(li, null) : null) as string;
                    if (name == null) name = (lt.GetField("Name") != null ? lt.GetField("Name").GetValue(li) : null) as string ?? "";
                    if ((id > 0 || (allowIdZero && id == 0)) && (all || name.EndsWith("\u180E")))
                        list.Add(new KeyValuePair<int, string>(id, name));
                }
                catch { }
            }
            // Sorting by id gives each category a fixed ascending order in the output, whatever
            // order the dictionary enumerates in.
            list.Sort((a, b) => a.Key.CompareTo(b.Key));
            return list;
        }

        // 导出出厂默认值：女装/男装/饰品/发件逐件 prefab 快照 + 角色级出厂色 + 布局表 + 预设库；结束后还原角色
        private IEnumerator ExportDefaultsCo(ChaControl cha, ExportJob job)
        {
            try
            {
            // The backup is written before any accessory is changed. The finally block restores
            // the character from this same file.
            InvokeChaFile(cha.chaFile, "SaveFile", new object[] { _exportBackup, 0 });
            var clothesList = new List<KeyValuePair<int, string>>[8];
            var accList = new List<KeyValuePair<int, string>>[14];
            // All item lists are enumerated before any output is built, so Total is complete
            // before Finished starts counting. Each count is added as soon as it is known.
            for (int kind = 0; kind < 8; kind++)
            {
                clothesList[kind] = EnumVanillaItems(cha, ClothesCat(1, kind), job.All);
                job.Total += clothesList[kind].Count;
            }
            // Only these four male kinds are exported. An index into maleList is the position in
            // this array, not the kind itself; for example maleList[2] holds kind 4.
            int[] mkinds = new int[] { 0, 1, 4, 7 };
            var maleList = new List<KeyValuePair<int, string>>[4];
            for (int mi = 0; mi < 4; mi++)
            {
                maleList[mi] = EnumVanillaItems(cha, ClothesCat(0, mkinds[mi]), job.All);
                job.Total += maleList[mi].Count;
            }
            for (int ci = 0; ci < 14; ci++)
            {
                // Accessory categories run from 351 to 364, and id 0 is kept for them.
                accList[ci] = EnumVanillaItems(cha, (ChaListDefine.CategoryNo)(351 + ci), job.All, true);
                job.Total += accList[ci].Count;
            }
            int nClothesTotal = 0; for (int k = 0; k < 8; k++) nClothesTotal += clothesList[k].Count;
            int nMaleTotal = 0; for (int m = 0; m < 4; m++) nMaleTotal += maleList[m].Count;
            int nAccTotal = 0; for (int c = 0; c < 14; c++) nAccTotal += accList[c].Count;
            int nHairTotal = 0;
            // Hair items are enumerated here only for counting. The call always uses all=false
            // whatever job.All is, and allows id 0 only for part 0. The hair loop repeats the same
            // calls, so the two counts agree.
            for (int hp = 0; hp < 4; hp++) nHairTotal += EnumVanillaItems(cha, (ChaListDefine.CategoryNo)(300 + hp), false, hp == 0).Count;
            job.Total += nHairTotal;
            Log("[SlotCmd] exportdefaults: 计划导出 " + job.Total + " 件 = 女装 " + nClothesTotal + " + 男装 " + nMaleTotal + " + 饰品 " + nAccTotal + " + 发件 " + nHairTotal + "（出厂默认色" + (job.All ? "，含 mod 件(scope=all)" : "，原生") + "）");
            Log("[SlotCmd] exportdefaults: 其余覆盖（非逐件，不占进度）：脸/身/妆颜色类=chara+facefull/bodyfull(出厂人物级)；痣件级配置=mole_layout；面妆/纹身预设库=facepaint/bodypaint_layout；发色样本/纹理/图案=presets");
            // Starts with room for 262144 characters, which saves reallocations while the large
            // result is appended.
            var sb = new StringBuilder(262144);
            var failed = new List<string>();
            int nClothesFail = 0, nMaleFail = 0, nHairFail = 0;
            // 发色出厂默认：presets_f_00 的 ill_Default_Female
            var factoryCha = new ChaFileControl();
            // On a failed load the haircolor object is written as "{}", and the female chara and
            // facefull/bodyfull entries are left empty or null.
            bool factoryOk = factoryCha.LoadFromAssetBundle("custom/00/presets_f_00.unity3d", "ill_Default_Female", false, true);
            sb.Append("{\"haircolor\":{");
            if (factoryOk)
            {
                for (int hp = 0; hp < 4; hp++)
                {
                    // Writes a comma before every part except the first, so the four parts join
                    // into one valid object.
                    if (hp > 0) sb.Append(',');
                    var p = factoryCha.custom.hair.parts[hp];
                    sb.Append(Json.Esc(Convert.ToString(hp))).Append(":{");
                    sb.Append("\"baseColor\":"); AppendColor(sb, p.baseColor);
                    sb.Append(",\"topColor\":"); AppendColor(sb, p.topColor);
                    sb.Append(",\"underColor\":"); AppendColor(sb, p.underColor);
                    sb.Append(",\"specular\":"); AppendColor(sb, p.specular);
                    // Numbers use the invariant culture with up to four decimals, so 0.123456 is
                    // written as "0.1235" and 1 as "1", whatever the game's locale.
                    sb.Append(",\"metallic\":").Append(p.metallic.ToString("0.####", CultureInfo.InvariantCulture));
                    sb.Append(",\"smoothness\":").Append(p.smoothness.ToString("0.####", CultureInfo.InvariantCulture));
                    sb.Append(",\"meshType\":").Append(p.meshType);
                    sb.Append(",\"meshColor\":"); AppendColor(sb, p.meshColor);
                    sb.Append(",\"meshLayout\":[").Append(p.meshLayout.x.ToString("0.####", CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.meshLayout.y.ToString("0.####", CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.meshLayout.z.ToString("0.####", CultureInfo.InvariantCulture)).Append(',')
                        .Append(p.meshLayout.w.ToString("0.####", CultureInfo.InvariantCulture)).Append(']');
                    sb.Append('}');
                }
            }
            // Closes haircolor and opens chara, which holds a female object followed by a male
            // object.
            sb.Append("},\"chara\":{");
            AppendCharaDefaults(sb, factoryCha, factoryOk, "female");
            sb.Append(',');
            var factoryChaM = new ChaFileControl();
            bool factoryOkM = factoryChaM.LoadFromAssetBundle("custom/00/presets_m_00.unity3d", "ill_Default_Male", false, true);
            AppendCharaDefaults(sb, factoryChaM, factoryOkM, "male");
            sb.Append("},\"clothes\":{");
            for (int kind = 0; kind < 8; kind++)
            {
                sb.Append(Json.Esc(Convert.ToString(kind))).Append(":{");
                bool first = true;
                foreach (var kv in clothesList[kind])
                {
                    // Each item is written into its own builder. A failed item adds nothing to sb,
                    // and the first flag places a comma only between items that succeeded.
                    var tmpC = new StringBuilder();
                    bool okC = AppendPrefabClothesDefaults(tmpC, cha, (int)ClothesCat(1, kind), kv.Key, failed);
                    if (okC)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(tmpC);
                    }
                    else nClothesFail++;
                    // Finished also counts failed items, so progress still reaches Total when
                    // prefabs are missing.
                    job.Finished += 1;
                    if (job.Finished % 50 == 0) Log("[SlotCmd] exportdefaults: " + job.Finished + "/" + job.Total);
                }
                sb.Append('}');
                // Kind objects are joined with commas, and none follows the object for the last
                // kind, 7.
                if (kind < 7) sb.Append(',');
            }
            if (nClothesFail > 0) LogWarn("[SlotCmd] exportdefaults: 女装 prefab 读取失败 " + nClothesFail + " 件（缺资源包，已记入 failed 清单）");
            sb.Append("},\"clothes_m\":{");
            for (int dk = 0; dk < 4; dk++)
            {
                int mcat = (int)ClothesCat(0, mkinds[dk]);
                // Keys are the real kind numbers, so clothes_m is keyed "0", "1", "4" and "7".
                sb.Append(Json.Esc(Convert.ToString(mkinds[dk]))).Append(":{");  // 表键 = 实参 kind
                bool first = true;
                foreach (var kv in maleList[dk])
                {
                    var tmpM = new StringBuilder();
                    bool okM = AppendPrefabClothesDefaults(tmpM, cha, mcat, kv.Key, failed);
                    if (okM)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(tmpM);
                    }
                    else nMaleFail++;
                    job.Finished += 1;
                    if (job.Finished % 50 == 0) Log("[SlotCmd] exportdefaults: " + job.Finished + "/" + job.Total);
                    // Yields one frame every time the global Finished counter reaches a multiple
                    // of 20. The count carries over from the female loop, so the first yield can
                    // come at any item in this loop. The female clothes and hair loops never
                    // yield.
                    if (job.Finished % 20 == 0) yield return null;
                }
                sb.Append('}');
                if (dk < 3) sb.Append(',');
            }
            if (nMaleFail > 0) LogWarn("[SlotCmd] exportdefaults: 男装 prefab 读取失败 " + nMaleFail + " 件（缺资源包，已记入 failed 清单，不再回退白色）");
            sb.Append("},\"accessory\":{");
            for (int ci = 0; ci < 14; ci++)
            {
                int cat = 351 + ci;
                sb.Append(Json.Esc(Convert.ToString(cat))).Append(":{");
                bool first = true;
                foreach (var kv in accList[ci])
                {
                    // Every accessory is loaded into slot 0 of the live character, replacing the
                    // previous one. Slot 0's component is then read as that item's defaults.
                    cha.ChangeAccessory(0, cat, kv.Key, "", true);
                    // 等待饰品载入，最多 90 帧
                    int w = 0;
                    // Waits at most 90 frames for the component. If it is still null after that,
                    // the item is recorded as failed and the export goes on with the next one.
                    while (cha.cmpAccessory[0] == null && w++ < 90)
                        yield return null;
                    var cmp = cha.cmpAccessory[0];
                    // Finished is advanced here because continue skips the increment at the end of
                    // the loop body.
                    if (cmp == null) { failed.Add(cat + "/" + kv.Key); job.Finished += 1; continue; }
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Json.Esc(Convert.ToString(kv.Key))).Append(":{");
                    // The parent key comes from slot 0 of the current coordinate, which the
                    // ChangeAccessory call above just filled.
                    sb.Append("\"parentKey\":").Append(Json.Esc(cha.nowCoordinate.accessory.parts[0].parentKey ?? ""));
                    // Reads defColor01 to defColor04 and the matching gloss and metallic fields by
                    // reflection. A missing field is written as white, 0.5 gloss or 0 metallic.
                    for (int i = 1; i <= 4; i++)
                    {
                        var f = cmp.GetType().GetField("defColor0" + i);
                        sb.Append(",\"c").Append(i).Append("\":");
                        AppendColor(sb, f != null ? (Color)f.GetValue(cmp) : Color.white);
                        var fg = cmp.GetType().GetField("defGlossPower0" + i);
                        sb.Append(",\"g").Append(i).Append("\":").Append(((fg != null ? (float)fg.GetValue(cmp) : 0.5f).ToString("0.####", CultureInfo.InvariantCulture)));
                        var fm = cmp.GetType().GetField("defMetallicPower0" + i);
                        sb.Append(",\"m").Append(i).Append("\":").Append(((fm != null ? (float)fm.GetValue(cmp) : 0f).ToString("0.####", CultureInfo.InvariantCulture)));
                    }
                    sb.Append(",\"cmp\":{");   // useColor/useGloss/useMetallic 开关 + typeHair + hasAlpha + partsOfHead
                    try
                    {
                        var ct = cmp.GetType();
                        // cf tracks whether anything has been written into the cmp object yet, so
                        // commas appear only between present fields. Absent use* fields are
                        // skipped without a placeholder.
                        bool cf = true;
                        foreach (var fn in new[] { "useColor01", "useColor02", "useColor03", "useGloss01", "useGloss02", "useGloss03", "useGloss04", "useMetallic01", "useMetallic02", "useMetallic03", "useMetallic04" })
                        {
                            var ff = ct.GetField(fn);
                            if (ff == null) continue;
                            if (!cf) sb.Append(',');
                            cf = false;
                            sb.Append(Json.Esc(fn)).Append(':').Append((bool)ff.GetValue(cmp) ? "true" : "false");
                        }
                        var fth = ct.GetField("typeHair");
                        if (fth != null) { if (!cf) sb.Append(','); cf = false; sb.Append("\"typeHair\":").Append((bool)fth.GetValue(cmp) ? "true" : "false"); }
                        // hasAlpha is always written, after a comma only if a use* or typeHair
                        // field came first. It is true when the component's alpha renderer is set.
                        if (!cf) sb.Append(',');
                        sb.Append("\"hasAlpha\":").Append(cmp.rendAlpha != null ? "true" : "false");
                        int ph = 0;
                        // CheckPartsOfHead is called by reflection for slot 0. If the method is
                        // absent or throws, 0 is written.
                        try { var mh = typeof(ChaControl).GetMethod("CheckPartsOfHead"); if (mh != null) ph = Convert.ToInt32(mh.Invoke(cha, new object[] { 0 })); } catch { }
                        sb.Append(",\"partsOfHead\":").Append(ph);
                    }
                    catch { }
                    // The two closing braces sit outside the try, so the cmp object and the item
                    // object are closed even when the reflection above throws.
                    sb.Append('}');
                    sb.Append('}');
                    job.Finished += 1;
                    if (job.Finished % 50 == 0) Log("[SlotCmd] exportdefaults: " + job.Finished + "/" + job.Total);
                }
                sb.Append('}');
                if (ci < 13) sb.Append(',');
            }
            sb.Append('}');
            // Hair items are keyed "hair0" to "hair3" and drawn from categories 300 to 303.
            sb.Append(",\"hairitems\":{");
            for (int hp = 0; hp < 4; hp++)
            {
                if (hp > 0) sb.Append(',');
                sb.Append(Json.Esc("hair" + hp)).Append(":{");
                bool first = true;
                foreach (var kv in EnumVanillaItems(cha, (ChaListDefine.CategoryNo)(300 + hp), false, hp == 0))
                {
                    var tmpH = new StringBuilder();
                    // The helper writes the item into tmpH and adds missing items to failed.
                    // Failures only raise nHairFail, and Finished advances either way.
                    bool okH = AppendPrefabHairDefaults(tmpH, cha, 300 + hp, kv.Key, failed);
                    if (okH)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(tmpH);
                    }
                    else nHairFail++;
                    job.Finished += 1;
                    if (job.Finished % 50 == 0) Log("[SlotCmd] exportdefaults: " + job.Finished + "/" + job.Total);
                }
                sb.Append('}');
            }
            sb.Append('}');
            if (nHairFail > 0) LogWarn("[SlotCmd] exportdefaults: 发件 prefab 读取失败 " + nHairFail + " 件（缺资源包，已记入 failed 清单）");
            sb.Append(",\"layouts\":{");
            // ln and lc are paired by index, so mole reads category 6, facepaint 7 and bodypaint
            // 8.
            string[] ln = new[] { "mole", "facepaint", "bodypaint" };
            int[] lc = new[] { 6, 7, 8 };
            for (int li = 0; li < 3; li++)
            {
                if (li > 0) sb.Append(',');
                sb.Append(Json.Esc(ln[li])).Append(":{");
                bool fL = true;
                // Calls lstCtrl directly here, unlike EnumVanillaItems, and writes every entry
                // with no id or name filter.
                var dictL = cha.lstCtrl.GetCategoryInfo((ChaListDefine.CategoryNo)lc[li]);
                foreach (var kvp in dictL)
                {
                    if (!fL) sb.Append(','); fL = false;
                    sb.Append(Json.Esc(Convert.ToString(kvp.Key))).Append(':');
                    AppendListInfoKeys(sb, kvp.Value);
                }
                sb.Append('}');
            }
            sb.Append('}');
            sb.Append(",\"presets\":{");
            // The same pairing by index: hair_color reads 305, hair_meshptn 306 and pattern 348.
            string[] pn = new[] { "hair_color", "hair_meshptn", "pattern" };
            int[] pc = new[] { 305, 306, 348 };
            for (int pi2 = 0; pi2 < 3; pi2++)
            {
                if (pi2 > 0) sb.Append(',');
                sb.Append(Json.Esc(pn[pi2])).Append(":{");
                bool fP = true;
                var dictP = cha.lstCtrl.GetCategoryInfo((ChaListDefine.CategoryNo)pc[pi2]);
                foreach (var kvp in dictP)
                {
                    if (!fP) sb.Append(','); fP = false;
                    sb.Append(Json.Esc(Convert.ToString(kvp.Key))).Append(':');
                    AppendListInfoKeys(sb, kvp.Value);
                }
                sb.Append('}');
            }
            sb.Append('}');
            sb.Append(",\"facefull\":{\"female\":");
            // DumpValue receives null when the preset failed to load, so that side of facefull or
            // bodyfull holds whatever DumpValue writes for null.
            DumpValue(sb, factoryCha != null && factoryOk ? factoryCha.custom.face : null, 0);
            sb.Append(",\"male\":");
            DumpValue(sb, factoryChaM != null && factoryOkM ? factoryChaM.custom.face : null, 0);
            sb.Append('}');
            sb.Append(",\"bodyfull\":{\"female\":");
            DumpValue(sb, factoryCha != null && factoryOk ? factoryCha.custom.body : null, 0);
            sb.Append(",\"male\":");
            DumpValue(sb, factoryChaM != null && factoryOkM ? factoryChaM.custom.body : null, 0);
            sb.Append('}');
            sb.Append(",\"failed\":");
            // failed holds "category/id" strings from the accessory loop, plus whatever the prefab
            // helpers added for clothes and hair.
            DumpValue(sb, failed, 0);
            sb.Append("}");
            // Result is assigned only here, so an exception anywhere above leaves it null, and
            // ExportDefaultsResult then reports the interruption.
            job.Result = sb.ToString();
            Log("[SlotCmd] exportdefaults: 完成 " + job.Finished + " 件，出厂发色=" + (factoryOk ? "ok" : "加载失败(发色回退白)") + "，男角色级色=" + (factoryOkM ? "ok" : "加载失败"));
            }
            finally
            {
                // 还原导出前的角色
            if (System.IO.File.Exists(_exportBackup))
            {
                // Reloads the saved card into the character and rebuilds it. A failure here is
                // only logged, and the backup file is still deleted afterwards.
                try
                {
                    InvokeChaFile(cha.chaFile, "LoadFile", new object[] { _exportBackup });
                    cha.Reload(false, false, false, false, true);
                }
                catch (Exception ex) { LogWarn("[SlotCmd] exportdefaults 还原告警: " + ex.GetBaseException().Message); }
                try { System.IO.File.Delete(_exportBackup); } catch { }
            }
                // Done is set last, after the restore, so a client never sees the export as
                // finished while the character still holds the last exported accessory.
                job.Done.Set();
            }
        }

        // 角色级出厂色子对象（预设加载失败时为空对象）
        private static void AppendCharaDefaults(StringBuilder sb, ChaFileControl fc, bool ok, string key)
        {
            // The key and braces are written even when ok is false, giving an empty object so the
            // chara section keeps both keys.
            sb.Append(Json.Esc(key)).Append(":{");
            if (ok)
            {
                var f = true;
                var face = fc.custom.face;
                var body = fc.custom.body;
                // Entries that have no gloss or metallic of their own get a fixed 0.5 gloss and 0
                // metallic.
                CharaColorKV(sb, ref f, "eyebrow", face.eyebrowColor, 0.5f, 0f);
                CharaColorKV(sb, ref f, "eyelashes", face.eyelashesColor, 0.5f, 0f);
                CharaColorKV(sb, ref f, "mole", face.moleColor, 0.5f, 0f);
                CharaColorKV(sb, ref f, "hl", face.hlColor, 0.5f, 0f);
                CharaColorKV(sb, ref f, "beard", face.beardColor, 0.5f, 0f);
                // Writes pupil0, black0, white0 and then the same three for eye 1.
                for (int p = 0; p < 2; p++)
                {
                    var ey = face.pupil[p];
                    CharaColorKV(sb, ref f, "pupil" + p, ey.pupilColor, 0.5f, 0f);
                    CharaColorKV(sb, ref f, "black" + p, ey.blackColor, 0.5f, 0f);
                    CharaColorKV(sb, ref f, "white" + p, ey.whiteColor, 0.5f, 0f);
                }
                CharaColorKV(sb, ref f, "eyeshadow", face.makeup.eyeshadowColor, face.makeup.eyeshadowGloss, 0f);
                CharaColorKV(sb, ref f, "cheek", face.makeup.cheekColor, face.makeup.cheekGloss, 0f);
                CharaColorKV(sb, ref f, "lip", face.makeup.lipColor, face.makeup.lipGloss, 0f);
                // The number of facepaint entries follows the preset's paintInfo length, so keys
                // run from facepaint0 upward.
                for (int p = 0; p < face.makeup.paintInfo.Length; p++)
                {
                    var pi = face.makeup.paintInfo[p];
                    CharaColorKV(sb, ref f, "facepaint" + p, pi.color, pi.glossPower, pi.metallicPower);
                }
                CharaColorKV(sb, ref f, "skin", body.skinColor, body.skinGlossPower, body.skinMetallicPower);
                CharaColorKV(sb, ref f, "sunburn", body.sunburnColor, 0.5f, 0f);
                CharaColorKV(sb, ref f, "nip", body.nipColor, body.nipGlossPower, 0f);
                CharaColorKV(sb, ref f, "underhair", body.underhairColor, 0.5f, 0f);
                CharaColorKV(sb, ref f, "nail", body.nailColor, body.nailGlossPower, 0f);
            }
            sb.Append('}');
            Log("[SlotCmd] exportdefaults: 角色级出厂色[" + key + "]=" + (ok ? "ok" : "预设加载失败(跳过)"));
        }

        /// <summary>
        /// Appends one "key":{"color":...,"gloss":...,"metallic":...} entry. The shared first flag,
        /// passed by ref, adds a comma before every entry except the first in the enclosing object.
        /// </summary>
        private static void CharaColorKV(StringBuilder sb, ref bool first, string key, Color c, float gloss, float metallic)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append(Json.Esc(key)).Append(":{\"color\":");
            AppendColor(sb, c);
            sb.Append(",\"gloss\":").Append(gloss.ToString("0.####", CultureInfo.InvariantCulture));
            sb.Append(",\"metallic\":").Append(metallic.ToString("0.####", CultureInfo.InvariantCulture));
            sb.Append('}');
        }
    }
}
