/*
 * Routes each HTTP request to a handler by matching its method and its path (with trailing slashes
 * removed) in a fixed order, and answers with JSON built by Json.Ok or Json.Err. Most routes that
 * read or change the character, camera or item lists hand a delegate and the context to
 * EnqueueAndWait. A few answer straight from the calling thread: ping, stats, the export start,
 * poll and result routes, and bgdust. Long work is split into a start step and a later check.
 * /renderstart stores a RenderJob in _renders, and /renderpoll collects it. /loadcard sets
 * _reloadBusy and the client polls /ready. /rendercard blocks on its own event for up to 120 s.
 * The shared fields _reloadBusy, _reloadSw and _reloadOldHeadId link the card-loading routes to
 * /ready and to the RejectWhileReload guard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using AIChara;
using BepInEx;
using UnityEngine;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks run top to bottom and the first match wins, so order matters where StartsWith is
        /// used. /thumbsfetch, /ready, /bgprobe, /skincolor and the others match any path with that
        /// prefix, so "/readyX" is served as /ready. "/setskincolor" does not start with
        /// "/skincolor", so the read and write forms stay apart.
        /// </summary>
        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            // Trimming lets "/chara/" match "/chara". The root path "/" becomes an empty string,
            // matches nothing and gets the 404 at the end.
            string path = req.Url.AbsolutePath.TrimEnd('/');
            // Every parameter comes from the query string, even for POST routes, except /batch,
            // which reads the body. A missing key gives null. Each ParseInt call names its own
            // fallback, for example -1 for a thumbnail id.
            var q = req.QueryString;

            // Answered at once without EnqueueAndWait, so it reports the detected scene and Ver
            // without touching the character.
            if (req.HttpMethod == "GET" && path == "/ping")
            {
                SafeWrite(ctx, 200, Json.Ok(new Dictionary<string, object>
                {
                    { "scene", DetectScene() },
                    { "ver", Ver }
                }));
                return;
            }

            if (req.HttpMethod == "GET" && path == "/thumb/clothes")
            {
                // The clothes category is derived from sex and kind, both 0 when absent. The id
                // falls back to -1 when missing or unparsable.
                EnqueueAndWait(ctx, () => ServeThumb(ClothesCat(ParseInt(q["sex"], 0), ParseInt(q["kind"], 0)), ParseInt(q["id"], -1)));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/thumb/hair")
            {
                EnqueueAndWait(ctx, () => ServeThumb(HairCat(ParseInt(q["part"], 0)), ParseInt(q["id"], -1)));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/thumb/accessory")
            {
                // The raw integer is cast to CategoryNo as given, with 350 as the fallback. The
                // cast accepts any number, so a value outside the enum is passed on unchanged.
                EnqueueAndWait(ctx, () => ServeThumb((ChaListDefine.CategoryNo)ParseInt(q["cat"], 350), ParseInt(q["id"], -1)));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/chara")
            {
                EnqueueAndWait(ctx, () => ServeCharaState());
                return;
            }
            // ===== 动画端点 =====
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/play")
            {
                // Every animation route from /play to /current accepts GET or POST alike and
                // passes only the query string on. /next and /prev share one handler, differing
                // only in the step sign, +1 or -1.
                EnqueueAndWait(ctx, () => ServeAnimPlay(q));
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/next")
            {
                EnqueueAndWait(ctx, () => ServeAnimStep(q, +1));
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/prev")
            {
                EnqueueAndWait(ctx, () => ServeAnimStep(q, -1));
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/reset")
            {
                EnqueueAndWait(ctx, () => ServeAnimReset(q));
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/reload")
            {
                EnqueueAndWait(ctx, () => ServeAnimReload());
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/state")
            {
                EnqueueAndWait(ctx, () => ServeAnimStateSet(q));
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/clothes")
            {
                EnqueueAndWait(ctx, () => ServeAnimClothes(q));
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/current")
            {
                EnqueueAndWait(ctx, () => ServeAnimCurrent(q));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/manifest")
            {
                // /manifest is GET only, unlike its neighbours.
                EnqueueAndWait(ctx, () => ServeAnimManifest());
                return;
            }
            if ((req.HttpMethod == "GET" || req.HttpMethod == "POST") && path == "/shot")
            {
                // The only route in this group not wrapped in EnqueueAndWait. ServeAnimShot
                // receives the context itself and is responsible for writing the response.
                ServeAnimShot(ctx, q);
                return;
            }
            // ===== thumbs 导出 =====
            if (req.HttpMethod == "GET" && path == "/exportnames")
            {
                EnqueueAndWait(ctx, () => ServeExportNames());
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/exportthumbs/start"))
            {
                // An empty or absent dir falls back to "thumbs_native", and an empty or absent
                // scope falls back to "all".
                string dir = !string.IsNullOrEmpty(q["dir"]) ? q["dir"] : "thumbs_native";
                string scope = !string.IsNullOrEmpty(q["scope"]) ? q["scope"] : "all";
                // PrepareExportThumbs returns null when the export is queued, or an error string
                // when refused. Either way the status is 200, and the refusal text becomes the
                // body, so clients must read the body to tell the two apart.
                string err = PrepareExportThumbs(dir, scope);
                Log("[SlotCmd] /exportthumbs/start 收到 dir=" + dir + " scope=" + scope + (err == null ? "，已排队" : "，拒绝：" + err));
                SafeWrite(ctx, 200, err ?? "{\"ok\":true,\"msg\":\"thumbs 导出已排队\"}");
                return;
            }
            if (req.HttpMethod == "GET" && path == "/exportthumbs/poll")
            {
                // Both the poll and the result are written directly, without queuing, so they can
                // be checked while the export is running.
                SafeWrite(ctx, 200, PollExportThumbs());
                return;
            }
            if (req.HttpMethod == "GET" && path == "/exportthumbs/result")
            {
                SafeWrite(ctx, 200, ServeThumbsResult());
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/thumbsfetch"))
            {
                // cat and ids are passed through as raw strings. Splitting and validating them is
                // left to ServeThumbsFetch.
                EnqueueAndWait(ctx, () => ServeThumbsFetch(q["cat"], q["ids"]));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/exportparents")
            {
                EnqueueAndWait(ctx, () => ServeExportParents());
                return;
            }
            if (req.HttpMethod == "GET" && path == "/list/clothes")
            {
                EnqueueAndWait(ctx, () => ServeList(ClothesCat(ParseInt(q["sex"], 0), ParseInt(q["kind"], 0))));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/list/hair")
            {
                EnqueueAndWait(ctx, () => ServeList(HairCat(ParseInt(q["part"], 0))));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/list/accessory")
            {
                EnqueueAndWait(ctx, () => ServeList((ChaListDefine.CategoryNo)ParseInt(q["cat"], 350)));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/listinfo")
            {
                EnqueueAndWait(ctx, () => ServeListInfoDump(q["cat"], q["id"]));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/stats")
            {
                // The frame statistics are rounded to 1 or 2 decimals and cast to float before
                // serialising; for example, 59.874 fps becomes 59.9.
                SafeWrite(ctx, 200, Json.Ok(new Dictionary<string, object>
                {
                    { "fps", (float)Math.Round(_lastFps, 1) },
                    { "avg_ms", (float)Math.Round(_lastAvgMs, 2) },
                    { "max_ms", (float)Math.Round(_lastMaxMs, 2) },
                    { "ema_ms", (float)Math.Round(_fpsEmaMs, 2) }
                }));
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/ready"))
            {
                // ready is true only when no reload is in flight and LoadFinished reports the
                // target loaded. Right after /loadcard, load_end may already be true while ready
                // stays false until _reloadBusy is cleared elsewhere.
                EnqueueAndWait(ctx, () =>
                {
                    ChaControl cha = GetTarget(0);
                    bool loaded = LoadFinished(cha);
                    return Json.Ok(new Dictionary<string, object>
                    {
                        { "ready", !_reloadBusy && loaded },
                        { "reload_in_progress", _reloadBusy },
                        { "load_end", loaded }
                    });
                });
                return;
            }
            // 异步渲染（轮询方案）：start 立即返回 job id，渲染入队后在主线程协程中执行；
            // 客户端用 /renderpoll 轮询取结果。
            if (req.HttpMethod == "GET" && path.StartsWith("/renderstart/"))
            {
                // Segments after the prefix are <path…>/rw/rh/cx/cy/cat[/fov/h][/ui]. For
                // "a/b.png/512/768/40/60/top", sp has 7 items, no optional tail is recognised, and
                // fpath becomes "a/b.png". Fewer than six segments cannot hold a path plus the
                // five fixed fields, so the request is refused with 400.
                string[] sp = path.Substring("/renderstart/".Length).Split('/');
                if (sp.Length < 6)
                {
                    SafeWrite(ctx, 400, Json.Err("usage: /renderstart/<urlencoded路径>/<rw>/<rh>/<cx>/<cy>/<urlencoded分类>"));
                    return;
                }
                // 从末尾解析可选 [ui][h] [fov]
                bool uiRefresh = false;
                float? fov = null;
                float? heightOff = null;
                int e = sp.Length;
                // The optional fields are peeled from the end. "ui" is checked first, then one
                // number is taken as the height offset, and then a second number as fov only if a
                // height was found. So a single trailing number is always the height. The e >= 7
                // test keeps at least six segments: one path segment and five fixed ones.
                if (e >= 7 && sp[e - 1] == "ui") { uiRefresh = true; e--; }
                float tmpf;
                if (e >= 7 && float.TryParse(sp[e - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out tmpf)) { heightOff = tmpf; e--; }
                if (heightOff.HasValue && e >= 7 && float.TryParse(sp[e - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out tmpf)) { fov = tmpf; e--; }
                // sp.Length - tailCount equals e - 5, so rw, rh, cx, cy and cat sit at e-5 through
                // e-1. Example: [p,512,768,50,50,top,35,1.2,ui] has length 9. "ui" brings e to 8,
                // 1.2 as height brings it to 7, and 35 as fov brings it to 6. tailCount is then 3
                // + 5 = 8, cat is sp[5], cx is sp[3], and fpath is sp[0].
                int tailCount = (sp.Length - e) + 5; // 实际剥掉的尾段数 = 可选段数 + 5 固定段
                string cat = Uri.UnescapeDataString(sp[e - 1]);
                float cx = 50f, cy = 50f;
                // A failed float.TryParse sets its out value to 0, so the 50 fallback has to be
                // assigned again after each failure.
                if (!float.TryParse(sp[sp.Length - tailCount + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out cy)) cy = 50f;
                if (!float.TryParse(sp[sp.Length - tailCount + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out cx)) cx = 50f;
                // rh and rw fall back to 768 and 512 when their segment is not an integer.
                int rh = ParseInt(sp[sp.Length - tailCount + 1], 768);
                int rw = ParseInt(sp[sp.Length - tailCount], 512);
                // 最后 tailCount 段固定是 rw/rh/cx/cy/分类（及可选段），前面都是路径
                string fpath = Uri.UnescapeDataString(string.Join("/", sp, 0, sp.Length - tailCount));
                // The "N" format gives 32 hex digits with no hyphens, which fits as a single
                // segment in /renderpoll/<jid>.
                string jid = Guid.NewGuid().ToString("N");
                RenderJob rj = new RenderJob();
                // The job is registered before it is queued, so a poll made right after this
                // response finds it pending instead of getting 404.
                _renders[jid] = rj;
                // Fire runs later, when _jobs is drained, not on this thread. If fetching the
                // target or starting the coroutine throws, the error is stored and Done is set, so
                // /renderpoll returns 500 instead of reporting pending forever.
                _jobs.Enqueue(new Job { Fire = () =>
                {
                    try
                    {
                        ChaControl cha = GetTarget(0);
                        StartCoroutine(RenderPartShotCo(cha, fpath, cat, rw, rh, cx, cy, rj, uiRefresh, fov, heightOff));
                    }
                    catch (Exception ex) { rj.Error = ex; rj.Done.Set(); }
                } });
                // The job id is returned before any rendering happens. The PNG and camera info
                // come only from /renderpoll.
                SafeWrite(ctx, 200, Json.Ok(new Dictionary<string, object> { { "job", jid } }));
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/renderpoll/"))
            {
                // Everything after the prefix is taken as the job id, with no unescaping.
                string jid = path.Substring("/renderpoll/".Length);
                RenderJob rj;
                if (!_renders.TryGetValue(jid, out rj))
                {
                    SafeWrite(ctx, 404, Json.Err("job not found（不存在或已取走）: " + jid));
                }
                else if (!rj.Done.Wait(0))
                {
                    // Wait(0) checks the event without blocking. While the job runs, the reply is
                    // 202 with the time measured by the job's stopwatch.
                    SafeWrite(ctx, 202, Json.Ok(new Dictionary<string, object>
                    {
                        { "status", "pending" }, { "elapsed_ms", (int)rj.Sw.ElapsedMilliseconds }
                    }));
                }
                else
                {
                    // A finished job is removed before its result is written, so the result can be
                    // collected only once. A second poll gets the 404 "not found or already taken"
                    // reply.
                    _renders.TryRemove(jid, out rj);
                    if (rj.Error != null)
                        SafeWrite(ctx, 500, Json.Err(FullError(rj.Error)));
                    else
                    {
                        var ok = new Dictionary<string, object> { { "png", rj.Result } };
                        // "cam" is added only when the render produced camera info.
                        if (rj.CamInfo != null) ok["cam"] = rj.CamInfo;
                        SafeWrite(ctx, 200, Json.Ok(ok));
                    }
                }
                return;
            }
            // 保存当前角色状态到文件（SaveFile），不重载
            if (req.HttpMethod == "GET" && path.StartsWith("/savecurrent/"))
            {
                // The rest of the path is unescaped into a file path, so
                // "/savecurrent/C%3A%5Cx.png" saves to "C:\x.png". The save runs inside the queued
                // delegate, and the card is not reloaded afterwards.
                string spath = Uri.UnescapeDataString(path.Substring("/savecurrent/".Length));
                EnqueueAndWait(ctx, () =>
                {
                    ChaControl cha = GetTarget(0);
                    // SaveFile is invoked through InvokeChaFile with the path and 0 as its two
                    // arguments.
                    InvokeChaFile(cha.chaFile, "SaveFile", new object[] { spath, 0 });
                    return Json.Ok(new Dictionary<string, object> { { "saved", spath } });
                });
                return;
            }
            // 加载角色卡到目标角色（内部 LoadFile），客户端轮询 /ready 等待完成
            if (req.HttpMethod == "GET" && path.StartsWith("/loadcard/"))
            {
                // When RejectWhileReload returns true, this route stops there and writes nothing
                // itself.
                if (RejectWhileReload(ctx)) return;
                string lpath = Uri.UnescapeDataString(path.Substring("/loadcard/".Length));
                Log("[SlotCmd] /loadcard enter: " + lpath + " scene=" + DetectScene());
                EnqueueAndWait(ctx, () =>
                {
                    ChaControl cha = GetTarget(0);
                    Log("[SlotCmd] /loadcard target=" + (cha != null && cha.fileParam != null ? cha.fileParam.fullname : "null"));
                    if (cha == null) return Json.Err("角色未找到");
                    // The head object's instance id is stored before LoadFile runs, so it
                    // describes the character as it was before loading, or -1 if there is no head.
                    // It goes in the shared _reloadOldHeadId field.
                    _reloadOldHeadId = (cha.objHead != null) ? cha.objHead.GetInstanceID() : -1;
                    InvokeChaFile(cha.chaFile, "LoadFile", new object[] { lpath });
                    // Marks a reload as in flight and restarts the timer after LoadFile has been
                    // called. /ready and RejectWhileReload read _reloadBusy, and this route never
                    // clears it itself.
                    _reloadBusy = true; _reloadSw.Reset(); _reloadSw.Start();
                    StartCoroutine(ReloadTrackCo(cha));
                    Log("[SlotCmd] /loadcard internal load started; client should poll /ready");
                    // The reply says only that loading has started, with ready false. Completion
                    // has to be observed through /ready.
                    return Json.Ok(new Dictionary<string, object>
                    {
                        { "loaded", lpath },
                        { "reload", "started" },
                        { "ready", false },
                        { "ok", true },
                        { "mode", "internal-load" }
                    });
                });
                return;
            }
            // 载卡：等加载/换装稳定后返回结果。
            if (req.HttpMethod == "GET" && path.StartsWith("/rendercard/"))
            {
                if (RejectWhileReload(ctx)) return;
                string rpath = Uri.UnescapeDataString(path.Substring("/rendercard/".Length));
                // The card file's existence is checked on this thread, so a missing file is
                // refused with 400 before anything is queued.
                if (!File.Exists(rpath)) { SafeWrite(ctx, 400, Json.Err("card not found: " + rpath)); return; }
                // Returns def when a key is absent or not a float. NaN is used as def below to
                // mark a value that was not supplied.
                Func<string, float, float> qf = (key, def) =>
                {
                    string v = q[key];
                    float o;
                    return v != null && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out o) ? o : def;
                };
                float sr = qf("r", float.NaN), sg = qf("g", float.NaN), sb = qf("b", float.NaN);
                float sgloss = qf("gloss", float.NaN), smetal = qf("metallic", float.NaN);
                // The skin preset applies only when r, g and b are all given. gloss and metallic
                // may still be NaN and are passed through unchanged.
                bool hasSkin = !float.IsNaN(sr) && !float.IsNaN(sg) && !float.IsNaN(sb);
                // 含角色数据标记的卡走完整载入，否则只换装。
                byte[] cardBytes = File.ReadAllBytes(rpath);
                // The whole card file is read and searched for CharaPatBytes. A match means a full
                // character load; no match means only the outfit is taken from the card.
                bool isChara = IndexOfBytes(cardBytes, CharaPatBytes, 0) >= 0;
                // A private event is used instead of EnqueueAndWait because the result arrives
                // later from a coroutine, not from the queued delegate's return value. The
                // delegate's own return string is not used to build the response.
                ManualResetEventSlim done = new ManualResetEventSlim(false);
                string rcResult = null, rcError = null;
                Enqueue(() =>
                {
                    try
                    {
                        ChaControl cha = GetTarget(0);
                        if (cha == null) { rcError = "角色未找到"; done.Set(); return "err"; }
                        if (isChara)
                        {
                            // On the full-load branch, the skin preset is applied right after
                            // LoadFile is called. The reload state is then set as in /loadcard,
                            // and RenderCardTrackCo takes over, setting done and filling rcResult
                            // or rcError through the two callbacks.
                            InvokeChaFile(cha.chaFile, "LoadFile", new object[] { rpath });
                            if (hasSkin) PresetSkinColors(cha, sr, sg, sb, sgloss, smetal);
                            _reloadOldHeadId = (cha.objHead != null) ? cha.objHead.GetInstanceID() : -1;
                            _reloadBusy = true; _reloadSw.Reset(); _reloadSw.Start();
                            StartCoroutine(RenderCardTrackCo(cha, rpath, done,
                                s2 => { rcResult = s2; },
                                e2 => { rcError = e2; }));
                            return "started";
                        }
                        // On the outfit-only branch, WearSetFromCard's result is echoed as
                        // "wearset". The skin is preset and applied at once, and "skincolor"
                        // reports whether that happened.
                        string wear = WearSetFromCard(cha, rpath);
                        string skin = "skipped";
                        if (hasSkin) { PresetSkinColors(cha, sr, sg, sb, sgloss, smetal); ApplySkinColorSeq(cha); skin = "applied"; }
                        // 换装/肤色没有载入事件可等，等动态衣物静稳后再返回。
                        StartCoroutine(SettleDynamic(_settleFrames.Value, (w, mm) =>
                        {
                            // Called once the dynamic clothes settle. w and mm are reported as
                            // settle_frames and settle_max_ms, and reload_ms is always 0 because
                            // nothing was reloaded.
                            rcResult = Json.Ok(new Dictionary<string, object>
                            { { "ok", true }, { "card", rpath }, { "reload_ms", 0 },
                              { "wearset", wear }, { "skincolor", skin },
                              { "settle_frames", w }, { "settle_max_ms", (int)mm } });
                            done.Set();
                        }));
                        return "settling";
                    }
                    catch (Exception ex) { rcError = FullError(ex); done.Set(); return "err"; }
                });
                // Blocks this thread for up to 120 s. On timeout the reply is 503 and the
                // coroutine may still finish later, but its result is no longer read. An error
                // beats a result, giving 500; otherwise rcResult is written as the body.
                if (!done.Wait(TimeSpan.FromSeconds(120))) { Log("[SlotCmd] rendercard 超时 120s（协程未按时完成），card=" + rpath + " reloadBusy=" + _reloadBusy + " 耗时=" + _reloadSw.ElapsedMilliseconds + "ms"); SafeWrite(ctx, 503, Json.Err("rendercard timeout 120s（重载/换装超过预算，可重试）")); }
                else if (rcError != null) SafeWrite(ctx, 500, Json.Err(rcError));
                else SafeWrite(ctx, 200, rcResult);
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/bgprobe"))
            {
                // The extra argument 15 is passed to EnqueueAndWait for this route only.
                EnqueueAndWait(ctx, () => ServeBgProbe(), 15);
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/bgdust"))
            {
                // Only the exact strings "1" and "0" are accepted. Anything else, including a
                // missing value, gets a 400 with the usage text.
                string v = q["on"];
                if (v != "1" && v != "0") { SafeWrite(ctx, 400, Json.Err("usage: /bgdust?on=1 或 /bgdust?on=0")); return; }
                // The config entry is written so the choice persists, and _bgDustState mirrors it
                // at once. Both writes happen on this thread.
                _bgDust.Value = (v == "1");   // 写入配置（持久化）
                _bgDustState = _bgDust.Value;
                SafeWrite(ctx, 200, Json.Ok(new Dictionary<string, object> { { "bgdust", _bgDust.Value ? 1 : 0 }, { "note", "已写入 BgDust 配置（cfg 持久化）" } }));
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/scenecolor"))
            {
                var qp = new Dictionary<string, string>();
                // The raw query is parsed by hand into a dictionary. Pairs without "=" or with an
                // empty key are dropped, a repeated key keeps its last value, and
                // UnescapeDataString decodes %xx but leaves "+" as a literal plus.
                foreach (string kv in (req.Url.Query ?? string.Empty).TrimStart('?').Split(new[]{'&'}, StringSplitOptions.RemoveEmptyEntries))
                { int i = kv.IndexOf('='); if (i > 0) qp[Uri.UnescapeDataString(kv.Substring(0, i))] = Uri.UnescapeDataString(kv.Substring(i + 1)); }
                EnqueueAndWait(ctx, () => ApplySceneColorQp(qp));
                return;
            }
            // 角色肤色：/skincolor 读取，/setskincolor 按 r,g,b,a,gloss,metallic 覆写并应用
            if (req.HttpMethod == "GET" && (path.StartsWith("/skincolor") || path.StartsWith("/setskincolor")))
            {
                // The reload guard covers both the read form and the write form.
                if (RejectWhileReload(ctx)) return;
                var qp = new Dictionary<string, string>();
                foreach (string kv in (req.Url.Query ?? string.Empty).TrimStart('?').Split(new[]{'&'}, StringSplitOptions.RemoveEmptyEntries))
                { int i = kv.IndexOf('='); if (i > 0) qp[Uri.UnescapeDataString(kv.Substring(0, i))] = Uri.UnescapeDataString(kv.Substring(i + 1)); }
                Func<string, float, float> qf = (key, def) =>
                {
                    string v;
                    float parsed;
                    // A key that is absent or not a float keeps the current value passed as def.
                    // So "/setskincolor?r=0.8" changes only red.
                    return qp.TryGetValue(key, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : def;
                };
                EnqueueAndWait(ctx, () =>
                {
                    ChaControl cha = GetTarget(0);
                    if (cha == null) return Json.Err("角色未找到");
                    AIChara.ChaFileBody b = cha.chaFile.custom.body;
                    if (path.StartsWith("/skincolor"))  // 读取当前角色肤色
                        return Json.Ok(new Dictionary<string, object>
                        {
                            { "color", new List<object> { FormatFloat(b.skinColor.r), FormatFloat(b.skinColor.g), FormatFloat(b.skinColor.b), FormatFloat(b.skinColor.a) } },
                            { "gloss", FormatFloat(b.skinGlossPower) }, { "metallic", FormatFloat(b.skinMetallicPower) },
                        });
                    // Color is a struct, so it is copied, edited and assigned back. Editing
                    // b.skinColor.r directly would change only a temporary copy.
                    Color c = b.skinColor;
                    c.r = qf("r", c.r); c.g = qf("g", c.g); c.b = qf("b", c.b); c.a = qf("a", c.a);
                    b.skinColor = c;
                    b.skinGlossPower = qf("gloss", b.skinGlossPower);
                    b.skinMetallicPower = qf("metallic", b.skinMetallicPower);
                    // The new values are written into the body data first and only then applied to
                    // the character by ApplySkinColorSeq.
                    ApplySkinColorSeq(cha);
                    return Json.Ok(new Dictionary<string, object> { { "applied", "skincolor" } });
                });
                return;
            }
            // ===== 相机（FreeH / CameraControl_Ver2）=====
            // /camget：读相机 targetPos/CameraAngle/CameraDir/thisCamera 世界位姿/FOV/场景
            // /camset?tx..&ty..&tz..&rx..&ry..&rz..[&fov=]：写 TargetPos 与 CameraAngle；不传的分量保持原值
            if (req.HttpMethod == "GET" && (path.StartsWith("/camget") || path.StartsWith("/camset")))
            {
                var qp = new Dictionary<string, string>();
                foreach (string kv in (req.Url.Query ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                { int i = kv.IndexOf('='); if (i > 0) qp[Uri.UnescapeDataString(kv.Substring(0, i))] = Uri.UnescapeDataString(kv.Substring(i + 1)); }
                EnqueueAndWait(ctx, () =>
                {
                    // Looked up on each call. Scenes without this camera controller get an error
                    // instead of a reply.
                    var cc = UnityEngine.Object.FindObjectOfType<CameraControl_Ver2>();
                    if (cc == null)
                        return Json.Err("CameraControl_Ver2 未找到：请在主游戏/H场景/FreeH 内使用");
                    Func<string, float, float> qf = (key, def) =>
                    {
                        string v; float o;
                        return qp.TryGetValue(key, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out o) ? o : def;
                    };
                    if (path.StartsWith("/camset"))
                    {
                        // TargetPos and CameraAngle are Vector3 structs, copied, edited and
                        // written back as a whole. Omitted components keep their current values.
                        Vector3 t = cc.TargetPos;
                        t.x = qf("tx", t.x); t.y = qf("ty", t.y); t.z = qf("tz", t.z);
                        cc.TargetPos = t;
                        Vector3 a = cc.CameraAngle;
                        a.x = qf("rx", a.x); a.y = qf("ry", a.y); a.z = qf("rz", a.z);
                        cc.CameraAngle = a;
                        // fov is touched only when the key is present and is clamped to 1..150, so
                        // fov=200 becomes 150. An unparsable value falls back to the current FOV.
                        if (qp.ContainsKey("fov")) cc.CameraFov = Mathf.Clamp(qf("fov", cc.CameraFov), 1f, 150f);
                        // The applied values are formatted with the current culture's ToString,
                        // unlike /camget, which formats FOV with InvariantCulture.
                        return Json.Ok(new Dictionary<string, object> { { "applied", "tx=" + t.x.ToString() + "&ty=" + t.y.ToString() + "&tz=" + t.z.ToString() + "&rx=" + a.x.ToString() + "&ry=" + a.y.ToString() + "&rz=" + a.z.ToString() + "&fov=" + cc.CameraFov.ToString() } });
                    }
                    else
                    {
                        // With no camera component, campos and camrot are empty strings. "scene"
                        // reports "maker" whenever a CustomBase object exists.
                        var ct = cc.thisCamera != null ? cc.thisCamera.transform : null;
                        return Json.Ok(new Dictionary<string, object>
                        {
                            { "scene", UnityEngine.Object.FindObjectOfType<CharaCustom.CustomBase>() != null ? "maker" : "main" },
                            { "target", FormatVector3(cc.TargetPos) }, { "angle", FormatVector3(cc.CameraAngle) }, { "dir", FormatVector3(cc.CameraDir) },
                            { "fov", cc.CameraFov.ToString("0.###", CultureInfo.InvariantCulture) },
                            { "campos", ct != null ? FormatVector3(ct.position) : "" }, { "camrot", ct != null ? FormatVector3(ct.rotation.eulerAngles) : "" },
                        });
                    }
                });
                return;
            }
            // 服装颜色：/clothcolor 读取，/setclothcolor 写入。slot=衣物槽下标，ci=该服装 colorInfo 下标。
            if (req.HttpMethod == "GET" && (path.StartsWith("/clothcolor") || path.StartsWith("/setclothcolor")))
            {
                var qp = new Dictionary<string, string>();
                foreach (string kv in (req.Url.Query ?? string.Empty).TrimStart('?').Split(new[]{'&'}, StringSplitOptions.RemoveEmptyEntries))
                { int i = kv.IndexOf('='); if (i > 0) qp[Uri.UnescapeDataString(kv.Substring(0, i))] = Uri.UnescapeDataString(kv.Substring(i + 1)); }
                Func<string, float, float> qf = (key, def) =>
                {
                    string v;
                    float x;
                    return qp.TryGetValue(key, out v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : def;
                };
                EnqueueAndWait(ctx, () =>
                {
                    ChaControl cha = GetTarget(0);
                    if (cha == null) return Json.Err("角色未找到");
                    // slot and ci are parsed as floats and truncated, so "1.9" gives 1. Missing
                    // values give 0.
                    int slot = (int)qf("slot", 0);
                    int ci = (int)qf("ci", 0);
                    // slot is checked against the current outfit's parts before either branch. ci
                    // is checked only on the write branch, because reading lists every colorInfo
                    // entry.
                    if (slot < 0 || slot >= cha.nowCoordinate.clothes.parts.Length) return Json.Err("slot 越界");
                    AIChara.ChaFileClothes.PartsInfo p = cha.nowCoordinate.clothes.parts[slot];
                    if (path.StartsWith("/clothcolor"))
                    {
                        var colors = new List<object>();
                        for (int i = 0; i < p.colorInfo.Length; i++)
                        {
                            AIChara.ChaFileClothes.PartsInfo.ColorInfo c = p.colorInfo[i];
                            colors.Add(new Dictionary<string, object>
                            {
                                { "baseColor", ColorToList(c.baseColor) }, { "gloss", FormatFloatShort(c.glossPower) }, { "metallic", FormatFloatShort(c.metallicPower) },
                                { "pattern", c.pattern }, { "patternColor", ColorToList(c.patternColor) },
                                { "layout", new List<object> { FormatFloatShort(c.layout.x), FormatFloatShort(c.layout.y), FormatFloatShort(c.layout.z), FormatFloatShort(c.layout.w) } },
                                { "rotation", FormatFloatShort(c.rotation) },
                            });
                        }
                        return Json.Ok(new Dictionary<string, object>
                        {
                            { "slot", slot }, { "id", p.id }, { "colors", colors },
                            { "hideOpt", new List<object> { p.hideOpt[0] ? 1 : 0, p.hideOpt[1] ? 1 : 0 } },
                            { "breakRate", FormatFloatShort(p.breakRate) },
                        });
                    }
                    else
                    {
                        if (ci < 0 || ci >= p.colorInfo.Length) return Json.Err("ci 越界");
                        ChaFileClothes.PartsInfo.ColorInfo c = p.colorInfo[ci];
                        bool touched = false;
                        Dictionary<string, object> colorOut = null;
                        // hex：按颜色面板同算法写入（ApiSetColor）。
                        if (qp.ContainsKey("hex"))
                        {
                            Color hexCol;
                            // With hex present, ColorPanelPlus.ApiSetColor writes the colour, and
                            // mode=final is passed as a flag. The reply compares the colour
                            // written with the colour requested.
                            if (!ColorPanelPlus.TryParseHex(qp["hex"], out hexCol)) return Json.Err("hex 格式错（需 RRGGBB）");
                            bool hexFinal = qp.ContainsKey("mode") && qp["mode"] == "final";
                            Color wrote = ColorPanelPlus.ApiSetColor(cha, slot, ci, hexCol, hexFinal);
                            touched = true;
                            // The preview multiplies the average texture colour by the written
                            // colour, channel by channel, with both clamped to 0..1. For example,
                            // tex.r 0.5 times wrote.r 0.8 gives 0.4.
                            Color tex = ColorPanelPlus.SampleTexAvg(ColorPanelPlus.FirstMainMaterial(cha, slot));
                            colorOut = new Dictionary<string, object>
                            {
                                { "written", ColorPanelPlus.ToHex(wrote) }, { "expected", ColorPanelPlus.ToHex(hexCol) },
                                { "preview", ColorPanelPlus.ToHex(new Color(Mathf.Clamp01(tex.r * Mathf.Clamp(wrote.r, 0f, 1f)), Mathf.Clamp01(tex.g * Mathf.Clamp(wrote.g, 0f, 1f)), Mathf.Clamp01(tex.b * Mathf.Clamp(wrote.b, 0f, 1f)))) },
                            };
                        }
                        else if (qp.ContainsKey("r") || qp.ContainsKey("g") || qp.ContainsKey("b") || qp.ContainsKey("a"))
                        {
                            // The r/g/b/a keys are read only when hex is absent. gloss, metallic,
                            // pattern and the later keys still apply in both cases.
                            Color bc = c.baseColor;
                            bc.r = qf("r", bc.r); bc.g = qf("g", bc.g); bc.b = qf("b", bc.b); bc.a = qf("a", bc.a);
                            c.baseColor = bc;
                            touched = true;
                        }
                        if (qp.ContainsKey("gloss")) { c.glossPower = qf("gloss", c.glossPower); touched = true; }
                        if (qp.ContainsKey("metallic")) { c.metallicPower = qf("metallic", c.metallicPower); touched = true; }
                        // pattern is parsed as a float and truncated to an int.
                        if (qp.ContainsKey("pattern")) { c.pattern = (int)qf("pattern", c.pattern); touched = true; }
                        if (qp.ContainsKey("pr") || qp.ContainsKey("pg") || qp.ContainsKey("pb") || qp.ContainsKey("pa"))
                        {
                            Color pc = c.patternColor;
                            pc.r = qf("pr", pc.r); pc.g = qf("pg", pc.g); pc.b = qf("pb", pc.b); pc.a = qf("pa", pc.a);
                            c.patternColor = pc;
                            touched = true;
                        }
                        if (qp.ContainsKey("rot")) { c.rotation = qf("rot", c.rotation); touched = true; }
                        if (qp.ContainsKey("layout"))
                        {
                            // The layout takes four comma-separated values, mapped in order to x,
                            // y, z and w. With fewer than four parts the layout is left unchanged
                            // and not marked as touched.
                            LayoutArgs lv = new LayoutArgs { Parts = qp["layout"].Split(',') };
                            if (lv.Parts.Length >= 4) { Vector4 lo = c.layout; lo.x = ParseLayoutFloat(0, ref lv); lo.y = ParseLayoutFloat(1, ref lv); lo.z = ParseLayoutFloat(2, ref lv); lo.w = ParseLayoutFloat(3, ref lv); c.layout = lo; touched = true; }
                        }
                        // breakRate is written to the part itself, not to the colour entry, and
                        // gets its own refresh through ChangeBreakClothes.
                        bool brk = qp.ContainsKey("break");
                        if (brk) p.breakRate = qf("break", p.breakRate);
                        // 隐藏选项只写入，不刷新
                        bool hideTouched = false;
                        // Any nonzero number sets the hide flag. A missing or unparsable value
                        // keeps the current flag.
                        if (qp.ContainsKey("hide0")) { p.hideOpt[0] = qf("hide0", p.hideOpt[0] ? 1 : 0) != 0; hideTouched = true; }
                        if (qp.ContainsKey("hide1")) { p.hideOpt[1] = qf("hide1", p.hideOpt[1] ? 1 : 0) != 0; hideTouched = true; }
                        // One clothes refresh covers every colour field changed above. Hide flags
                        // alone trigger no refresh, which the reply states as
                        // hideWrittenNoRefresh.
                        if (touched) cha.ChangeCustomClothes(slot, true, false, false, false);
                        if (brk) cha.ChangeBreakClothes(slot);
                        var result = new Dictionary<string, object>
                        {
                            { "applied", "slot=" + slot.ToString() + "&ci=" + ci.ToString() },
                            { "colorRefreshed", touched }, { "breakRefreshed", brk },
                            { "hideWrittenNoRefresh", hideTouched },
                        };
                        if (colorOut != null) result["color"] = colorOut;
                        return Json.Ok(result);
                    }
                });
                return;
            }
            // 导出默认服装：/exportdefaults 启动（scope=all 为全部），/exportdefaults/status 轮询，/exportdefaults/result 取结果。
            if (req.HttpMethod == "GET" && path == "/exportdefaults")
            {
                // Only scope=all requests the full export. Any other value, or none, passes false.
                string scope = q["scope"];
                SafeWrite(ctx, 200, StartExportDefaults(scope == "all"));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/exportdefaults/status")
            {
                SafeWrite(ctx, 200, PollExportDefaults());
                return;
            }
            if (req.HttpMethod == "GET" && path == "/exportdefaults/result")
            {
                SafeWrite(ctx, 200, ExportDefaultsResult());
                return;
            }
            if (req.HttpMethod == "GET" && path == "/renderinit")
            {
                // /renderinit and /renderend run their helpers on the target character through the
                // queue and wrap the returned value as "result".
                EnqueueAndWait(ctx, () => Json.Ok(new Dictionary<string, object> { { "result", DoRenderInit(GetTarget(0)) } }));
                return;
            }
            if (req.HttpMethod == "GET" && path == "/renderend")
            {
                EnqueueAndWait(ctx, () => Json.Ok(new Dictionary<string, object> { { "result", DoRenderEnd(GetTarget(0)) } }));
                return;
            }
            // ===== 写入 =====
            if (req.HttpMethod == "POST" && path == "/set")
            {
                // Turns the query into one command line and runs it as a batch of one. Unlike
                // /batch, this route has no reload guard.
                string line = BuildLineFromQuery(q);
                EnqueueAndWait(ctx, () => ExecuteBatch(new[] { line }));
                return;
            }
            if (req.HttpMethod == "POST" && path == "/batch")
            {
                if (RejectWhileReload(ctx)) return;
                string body;
                // The body is decoded with the request's declared content encoding.
                using (var sr = new StreamReader(req.InputStream, req.ContentEncoding)) body = sr.ReadToEnd();
                var lines = new List<string>();
                // The body is split on CR and LF with blank entries dropped. Each line is trimmed,
                // and lines starting with "#" are skipped as comments.
                foreach (var raw in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string l = raw.Trim();
                    if (l.Length > 0 && !l.StartsWith("#")) lines.Add(l);
                }
                EnqueueAndWait(ctx, () => ExecuteBatch(lines.ToArray()));
                return;
            }

            // Reached when no route matched, including a known path used with an unsupported
            // method.
            SafeWrite(ctx, 404, Json.Err("unknown route"));
        }
    }
}
