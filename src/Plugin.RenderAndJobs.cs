/*
 * Runs render and card-reload work on the game's main thread and hands the results back to HTTP
 * handler threads. A render coroutine applies a card file to a character, waits for the load flag
 * and a fixed settle time, then aims a temporary camera at a bone or accessory anchor taken from
 * CamTab. It writes the base64 PNG, the apply message and the camera details into a RenderJob and
 * then sets its Done event. Reload coroutines wait on ChaControl.ReloadAsync, clear the shared
 * _reloadBusy flag, and wait until frame times are steady before reporting. HTTP threads queue Job
 * items into _jobs and block on each job's task up to a time budget, answering 503 on timeout or
 * while a reload is in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AIChara;
using HarmonyLib;
using UnityEngine;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin
    {
        /// <summary>
        /// Runs over several frames on the main thread while the caller waits on job.Done. Done is
        /// set after an apply failure and in the finally around the capture. An empty path means
        /// snapshot mode: nothing is applied, and LastAcsSlot is reset to -1 so accessory-anchored
        /// categories fail in CaptureByBone instead of using an old slot.
        /// </summary>
        private IEnumerator RenderPartShotCo(ChaControl cha, string path, string cat, int rw, int rh, float cx, float cy, RenderJob job, bool uiRefresh, float? fovOverride = null, float? heightOverride = null)
        {
            // Times the whole job; the elapsed milliseconds are logged after the apply and again
            // at completion.
            job.Sw.Start();
            string applyMsg = "";
            if (path.Length > 0)
            {
                Log("[SlotCmd] render: ①应用 " + Path.GetFileName(path) + (cat.Length > 0 ? " 分类[" + cat + "]" : "") + " 尺寸" + rw + "x" + rh);
                try
                {
                    // The returned message is kept and appended to the final result after a '|'
                    // separator.
                    applyMsg = LibraryCard.Apply(cha, path, false, null);
                }
                catch (Exception ex)
                {
                    // On an apply failure the job ends with Error set and no Result, and no
                    // capture is attempted.
                    job.Error = ex;
                    job.Done.Set();
                    yield break;
                }
                Log("[SlotCmd] render: ②应用返回 " + job.Sw.ElapsedMilliseconds + "ms");
                // A UI refresh failure is only logged as a warning; the render goes on.
                if (uiRefresh)
                {
                    try
                    {
                        LibraryCard.RefreshUiAfterRender(cha, path);
                    }
                    catch (Exception ex)
                    {
                        LogWarn("[SlotCmd] render: UI 刷新失败（不影响渲染）: " + ex.Message);
                    }
                }
                // When TryGetHairPart yields a part index for this card, IsolateHairParts is
                // called with it; a failure there is also only a warning.
                int keepHp;
                if (LibraryCard.TryGetHairPart(path, out keepHp))
                {
                    try
                    {
                        LibraryCard.IsolateHairParts(cha, keepHp);
                    }
                    catch (Exception ex)
                    {
                        LogWarn("[SlotCmd] render: 发件隔离失败（不影响渲染）: " + ex.Message);
                    }
                }
            }
            else
            {
                Log("[SlotCmd] render: ①跳过应用（snapshot 模式，贴图卡已整卡加载）");
                LibraryCard.LastAcsSlot = -1;
            }

            // LoadFinished falls back to timing from _applyStamp when the loadEnd property is
            // missing, so the stamp must be set before the polling loop below.
            _applyStamp = Time.realtimeSinceStartup;
            cha.UpdateForce();
            float t0 = Time.realtimeSinceStartup;
            // Polls once per frame for at most one second of real time; on timeout it carries on,
            // and the log only records how long it waited.
            while (!LoadFinished(cha) && Time.realtimeSinceStartup - t0 < 1f)
                yield return null;
            Log("[SlotCmd] render: ③加载标志就位(+" + (Time.realtimeSinceStartup - t0).ToString("0.0") + "s)");

            // After the flag, a fixed 1.5 s wait runs whatever the flag said, then a second
            // UpdateForce so the capture sees the latest state.
            float tSettle = Time.realtimeSinceStartup;
            float tEnd = tSettle + 1.5f;
            while (Time.realtimeSinceStartup < tEnd)
                yield return null;
            cha.UpdateForce();
            Log("[SlotCmd] render: ③→④落定等待 " + ((Time.realtimeSinceStartup - tSettle) * 1000f).ToString("0") + "ms");

            PrintShotSnapshot();
            Log("[SlotCmd] render: ④截图中…");
            try
            {
                byte[] png;
                Dictionary<string, object> camInfo;
                CaptureByBone(cha, cat, rw, rh, fovOverride, heightOverride, out png, out camInfo);
                Log("[SlotCmd] render: ⑤完成 " + png.Length + "B 全程=" + job.Sw.ElapsedMilliseconds + "ms");
                // Result format is the base64 PNG, a '|', then the apply message, e.g.
                // "iVBOR...|msg"; in snapshot mode the message part is empty.
                job.Result = Convert.ToBase64String(png) + "|" + applyMsg;
                job.CamInfo = camInfo;
            }
            catch (Exception ex)
            {
                // Capture failures, including an unknown category or a missing anchor, reach the
                // caller through job.Error instead of Result.
                job.Error = ex;
            }
            finally
            {
                job.Done.Set();
            }
        }

        /// <summary>
        /// Multiplies by 100, rounds to a whole number and divides back, e.g. 1.236 → 123.6 → 124 →
        /// 1.24.
        /// </summary>
        private static float RoundTo2Places(float f)
        {
            return (float)Math.Round(f * 100f) / 100f;
        }

        /// <summary>
        /// Either returns true or throws; the image and camera details come back through the out
        /// parameters. A CamTab entry holds the anchor bone name, distance, yaw and pitch in
        /// degrees, and optionally FOV and height offset, parsed with the invariant culture. Only
        /// the distance and the height offset are scaled to the character's size.
        /// </summary>
        private static bool CaptureByBone(ChaControl cha, string cat, int rw, int rh, float? fovOverride, float? heightOverride, out byte[] png, out Dictionary<string, object> camInfo)
        {
            png = null;
            camInfo = null;
            // Runs before the category lookup, so it runs even when the category is then rejected.
            ApplyDustPolicy();

            string[] spec;
            if (!CamTab.TryGetValue(cat, out spec))
                throw new Exception("分类[" + cat + "] 不在镜头表 CamTab（27 分类定案表）内");

            string anchorName;
            Vector3 target;
            // For categories in AcsRootCats the anchor is the world position of the accessory in
            // the slot recorded by the last apply, and spec[0] is not used. In snapshot mode the
            // slot is -1, so these categories throw.
            if (AcsRootCats.Contains(cat))
            {
                int slot = LibraryCard.LastAcsSlot;
                if (slot < 0)
                    throw new Exception("分类[" + cat + "] 为饰品件根锚，但无应用记录（snapshot/未应用卡），无法定位");
                GameObject acs = MoreAccessoriesSupport.GetObjAccessory(cha, slot);
                if (acs == null)
                    throw new Exception("饰品槽" + slot + " 无已穿戴件（应用失败或槽位记录不符），无法定位");
                target = acs.transform.position;
                anchorName = "acs_root:" + acs.name + "→" + (acs.transform.parent != null ? acs.transform.parent.name : "无父") + "(槽" + slot + ")";
            }
            else
            {
                // Other categories use the named bone from the body skeleton, which is reached
                // through worn items.
                Transform anchor = FindWornBone(cha, spec[0]);
                if (anchor == null)
                    throw new Exception("骨架树里找不到锚骨 " + spec[0] + "（骨名与源码不符才报此错）");
                target = anchor.position;
                anchorName = anchor.name;
            }

            // Scale is the head-to-left-ankle span divided by 1.45. A span of 1.74 m gives 1.2, so
            // a table distance of 0.5 becomes 0.6. Spans of 0.1 or less, or a missing bone, leave
            // the scale at 1.
            float scale = 1f;
            Transform head = FindWornBone(cha, "cf_J_Head_s");
            Transform ankle = FindWornBone(cha, "cf_J_LegLow03_s_L");
            if (head != null && ankle != null)
            {
                float span = Vector3.Distance(head.position, ankle.position);
                if (span > 0.1f)
                    scale = span / 1.45f;
            }
            else
            {
                LogWarn("[SlotCmd] render: 定标骨缺失（头/踝），距离不缩放");
            }

            float dist = float.Parse(spec[1], CultureInfo.InvariantCulture) * scale;
            float yaw = float.Parse(spec[2], CultureInfo.InvariantCulture);
            float pitch = float.Parse(spec[3], CultureInfo.InvariantCulture);
            // Missing columns fall back to CamFov and a zero height; request overrides take
            // precedence over both table values.
            float tableFov = spec.Length > 4 ? float.Parse(spec[4], CultureInfo.InvariantCulture) : CamFov;
            float tableHeight = spec.Length > 5 ? float.Parse(spec[5], CultureInfo.InvariantCulture) : 0f;
            float fov = fovOverride.GetValueOrDefault(tableFov);
            float height = heightOverride.GetValueOrDefault(tableHeight);
            // The height offset is in table units, so it is multiplied by scale before it moves
            // the look-at point along world up.
            target += Vector3.up * (height * scale);

            Camera mainCam = Camera.main;
            // The temporary camera is destroyed in the finally even when the render throws. The
            // main camera is never moved; only its clip planes, culling mask and background are
            // copied, with defaults when there is no main camera.
            GameObject camObject = new GameObject("slotcmd_bone_cam");
            try
            {
                Camera cam = camObject.AddComponent<Camera>();
                cam.fieldOfView = mainCam != null ? mainCam.fieldOfView : CamFov;
                cam.nearClipPlane = mainCam != null ? mainCam.nearClipPlane : 0.01f;
                cam.farClipPlane = mainCam != null ? mainCam.farClipPlane : 1000f;
                cam.cullingMask = mainCam != null ? mainCam.cullingMask : -1;
                // A fixed background, when active and set, overrides the main camera's clear
                // settings with a solid color.
                if (_fixedBgActive && _fixedBg.HasValue)
                {
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = _fixedBg.Value;
                }
                else
                {
                    cam.clearFlags = mainCam != null ? mainCam.clearFlags : CameraClearFlags.SolidColor;
                    cam.backgroundColor = mainCam != null ? mainCam.backgroundColor : Color.white;
                }
                // Cast before dividing so the ratio is not truncated; 800x600 gives 1.333.
                cam.aspect = (float)rw / rh;
                cam.fieldOfView = fov;

                // Flattens the character's facing onto the ground plane. A near-vertical facing
                // would flatten to almost zero, so world forward is used instead and Normalize
                // gets a usable vector.
                Vector3 forward = cha.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude < 1e-06f)
                    forward = Vector3.forward;
                forward.Normalize();
                // dir starts as the character's backward direction turned by yaw about world up.
                // Because the camera is placed at target - dir*dist, yaw 0 puts it in front of the
                // character, looking back at the anchor.
                Vector3 dir = Quaternion.AngleAxis(yaw, Vector3.up) * -forward;
                // Pitch tilts dir about the horizontal axis perpendicular to it, keeping dir unit
                // length so dist stays exact.
                if (pitch != 0f)
                {
                    Vector3 axis = Vector3.Cross(Vector3.up, dir);
                    if (axis.sqrMagnitude > 1e-06f)
                        dir = (Quaternion.AngleAxis(-pitch, axis.normalized) * dir).normalized;
                }
                cam.transform.position = target - dir * dist;
                cam.transform.LookAt(target);

                // Renders into a temporary target with a 24-bit depth buffer and reads it back as
                // RGB24, so the PNG has no alpha. The texture and target are then released and the
                // active target cleared.
                RenderTexture rt = RenderTexture.GetTemporary(rw, rh, 24);
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(rw, rh, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, rw, rh), 0, 0);
                tex.Apply();
                png = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);
                RenderTexture.ReleaseTemporary(rt);
                RenderTexture.active = null;

                // Positions, scale, FOV and height are rounded to two places for the report, while
                // dist, yaw and pitch are reported unrounded.
                Vector3 camPos = cam.transform.position;
                camInfo = new Dictionary<string, object>
                {
                    ["mode"] = AcsRootCats.Contains(cat) ? "acs_root" : "bone",
                    ["cat"] = cat,
                    ["bone"] = anchorName,
                    ["look_at"] = new List<object> { RoundTo2Places(target.x), RoundTo2Places(target.y), RoundTo2Places(target.z) },
                    ["cam_pos"] = new List<object> { RoundTo2Places(camPos.x), RoundTo2Places(camPos.y), RoundTo2Places(camPos.z) },
                    ["dist"] = dist,
                    ["yaw"] = yaw,
                    ["pitch"] = pitch,
                    ["scale"] = RoundTo2Places(scale),
                    ["fov"] = RoundTo2Places(fov),
                    ["height"] = RoundTo2Places(height)
                };
                Log("[SlotCmd] render: 部位镜头 分类=" + cat + " 锚=" + anchorName + " 目标=" + target.ToString("0.00") + " 距离=" + dist.ToString("0.00") + "m(×" + scale.ToString("0.0") + ") 偏航=" + yaw + "° 俯仰=" + pitch + "° FOV" + fov + "° 高偏" + height + "m");
                return true;
            }
            finally
            {
                UnityEngine.Object.Destroy(camObject);
            }
        }

        /// <summary>
        /// Finds the skeleton through the first non-null skinned-mesh bone on worn clothes, then
        /// accessories, then hair, stopping at the first hit. Its root is then searched depth-first
        /// for the name. Throws when nothing worn has a skinned bone, and returns null when the
        /// name is not under that root.
        /// </summary>
        private static Transform FindWornBone(ChaControl cha, string name)
        {
            Transform found = null;

            CmpClothes[] clothes = cha.cmpClothes;
            if (clothes != null)
            {
                for (int i = 0; i < clothes.Length && found == null; i++)
                {
                    if (clothes[i] != null)
                        found = FirstBone(clothes[i].gameObject);
                }
            }

            CmpAccessory[] accessories = cha.cmpAccessory;
            if (accessories != null)
            {
                // Only the first 20 accessory entries are scanned, even if the array is longer.
                for (int i = 0; i < 20 && i < accessories.Length && found == null; i++)
                {
                    if (accessories[i] != null)
                        found = FirstBone(accessories[i].gameObject);
                }
            }

            Array hairs = cha.objHair;
            if (hairs != null)
            {
                foreach (object item in hairs)
                {
                    if (found != null)
                        break;
                    GameObject hair = item as GameObject;
                    if (hair != null)
                        found = FirstBone(hair);
                }
            }

            if (found == null)
                throw new Exception("没有任何已穿戴件的蒙皮骨可用（角色全裸且无饰品发型），无法定位骨架");
            // Climbing to .root lets the search cover the whole object hierarchy the worn item
            // sits in, not just the item.
            return FindBoneDeep(found.root, name);
        }

        /// <summary>
        /// Looks only at active renderers and returns the first non-null bone of the first renderer
        /// that has one, or null.
        /// </summary>
        private static Transform FirstBone(GameObject go)
        {
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                Transform[] bones = smr.bones;
                if (bones == null)
                    continue;
                foreach (Transform bone in bones)
                {
                    if (bone != null)
                        return bone;
                }
            }
            return null;
        }

        /// <summary>
        /// Pre-order recursive search, so the first transform with a matching name, parent before
        /// children, wins.
        /// </summary>
        private static Transform FindBoneDeep(Transform root, string name)
        {
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindBoneDeep(root.GetChild(i), name);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Renders the main camera at full screen size, then crops an rw x rh block centred on cx,
        /// cy given as percent of the screen, with values of 0 or less meaning the centre. On 1920
        /// px width with cx 25 and rw 512, centerX is 480 and x is 224. The crop is clamped on
        /// screen, and the camera's previous target texture is put back.
        /// </summary>
        private static byte[] CaptureRegionLegacy(ChaControl cha, int rw, int rh, float cx, float cy)
        {
            cha.UpdateForce();
            Camera cam = Camera.main;
            if (cam == null)
                throw new Exception("找不到主相机");
            // Non-positive sizes default to 512.
            if (rw <= 0) rw = 512;
            if (rh <= 0) rh = 512;
            int centerX = (int)(cam.pixelWidth * (cx <= 0f ? 0.5f : cx / 100f));
            int centerY = (int)(cam.pixelHeight * (cy <= 0f ? 0.5f : cy / 100f));
            int x = Math.Max(0, Math.Min(cam.pixelWidth - rw, centerX - rw / 2));
            int y = Math.Max(0, Math.Min(cam.pixelHeight - rh, centerY - rh / 2));

            RenderTexture rt = RenderTexture.GetTemporary(cam.pixelWidth, cam.pixelHeight, 24);
            RenderTexture prevTarget = cam.targetTexture;
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(rw, rh, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(x, y, rw, rh), 0, 0);
            tex.Apply();
            byte[] png = tex.EncodeToPNG();
            UnityEngine.Object.Destroy(tex);
            cam.targetTexture = prevTarget;
            RenderTexture.ReleaseTemporary(rt);
            RenderTexture.active = null;
            return png;
        }

        /// <summary>
        /// Returns true after already answering 503, so the caller must stop handling the request;
        /// returns false with no response otherwise.
        /// </summary>
        private bool RejectWhileReload(HttpListenerContext ctx)
        {
            if (!_reloadBusy)
                return false;
            SafeWrite(ctx, 503, Json.Err("game main thread busy, reload in progress"));
            return true;
        }

        /// <summary>
        /// Waits for the full ReloadAsync, then clears _reloadBusy so RejectWhileReload stops
        /// refusing requests. It logs whether the head object changed by comparing its instance ID
        /// with _reloadOldHeadId.
        /// </summary>
        private IEnumerator ReloadTrackCo(ChaControl cha0)
        {
            yield return StartCoroutine(cha0.ReloadAsync(false, false, false, false, true, false));
            _reloadBusy = false;
            _reloadSw.Stop();
            // -1 means there was no head, or reading it threw; the exception is discarded because
            // the ID is only used for logging.
            int newHeadId = -1;
            try
            {
                newHeadId = cha0.objHead != null ? cha0.objHead.GetInstanceID() : -1;
            }
            catch
            {
            }
            Log("[SlotCmd] loadcard 重载完成 " + _reloadSw.ElapsedMilliseconds + "ms，旧头=" + _reloadOldHeadId + " 新头=" + newHeadId + (newHeadId == _reloadOldHeadId ? "（同ID=头未重建）" : "（头已重建）"));
        }

        /// <summary>
        /// After the reload it applies the card's wear set, then waits for steady frames. It
        /// reports through onOk or onErr and sets done after either one, so the waiting thread can
        /// read the reported text.
        /// </summary>
        private IEnumerator RenderCardTrackCo(ChaControl cha0, string rpath, ManualResetEventSlim done, Action<string> onOk, Action<string> onErr)
        {
            string err = null;
            string wearMsg = null;
            yield return StartCoroutine(cha0.ReloadAsync(false, false, false, false, true, false));
            _reloadBusy = false;
            _reloadSw.Stop();
            int newHeadId = -1;
            try
            {
                newHeadId = cha0.objHead != null ? cha0.objHead.GetInstanceID() : -1;
            }
            catch
            {
            }
            Log("[SlotCmd] rendercard 重载完成 " + _reloadSw.ElapsedMilliseconds + "ms，旧头=" + _reloadOldHeadId + " 新头=" + newHeadId + "，进入帧落定(" + _settleFrames.Value + "帧)");

            try
            {
                wearMsg = WearSetFromCard(cha0, rpath);
            }
            catch (Exception ex)
            {
                err = FullError(ex);
            }
            // A wear-set failure reports the full error text and stops before any frame settling.
            if (err != null)
            {
                onErr(err);
                done.Set();
                yield break;
            }

            // Counts consecutive frames whose unscaled time is at most _stableMs and stops once
            // the count reaches _stableFrames; a slow frame resets the count. With a limit of 50
            // ms and 3 frames, times 80,40,45,60,30,30,30 stop after 7 frames. Reaching
            // _settleFrames ends the wait without reaching steady frames.
            int stable = 0;
            int waited = 0;
            float maxMs = 0f;
            float need = _stableFrames.Value;
            float thr = _stableMs.Value;
            while (waited < _settleFrames.Value)
            {
                yield return new WaitForEndOfFrame();
                waited++;
                float ms = Time.unscaledDeltaTime * 1000f;
                if (ms > maxMs)
                    maxMs = ms;
                if (ms <= thr)
                {
                    stable++;
                    if (stable >= need)
                        break;
                }
                else
                {
                    stable = 0;
                }
            }
            Log("[SlotCmd] rendercard 帧落定完成：等 " + waited + " 帧，期间最大帧时 " + (int)maxMs + "ms（阈值 " + (int)thr + "ms/" + (int)need + " 帧）");

            // Reports the reload time, the wear-set message, the frames waited and the slowest
            // frame seen while waiting.
            onOk(Json.Ok(new Dictionary<string, object>
            {
                ["ok"] = true,
                ["card"] = rpath,
                ["reload_ms"] = _reloadSw.ElapsedMilliseconds,
                ["wearset"] = wearMsg,
                ["settle_frames"] = waited,
                ["settle_max_ms"] = (int)maxMs
            }));
            done.Set();
        }

        /// <summary>
        /// Same steady-frame wait with a caller-chosen frame limit, passing the frames waited and
        /// the slowest frame time in ms to onSettled. A limit of 0 or less calls back at once with
        /// 0 and 0.
        /// </summary>
        private IEnumerator SettleDynamic(int maxFrames, Action<int, float> onSettled)
        {
            int stable = 0;
            int waited = 0;
            float maxMs = 0f;
            float need = _stableFrames.Value;
            float thr = _stableMs.Value;
            while (waited < maxFrames)
            {
                yield return new WaitForEndOfFrame();
                waited++;
                float ms = Time.unscaledDeltaTime * 1000f;
                if (ms > maxMs)
                    maxMs = ms;
                if (ms <= thr)
                {
                    stable++;
                    if (stable >= need)
                        break;
                }
                else
                {
                    stable = 0;
                }
            }
            onSettled(waited, maxMs);
        }

        /// <summary>
        /// Writes the RGB into the body's saved skin color, keeping its alpha. A NaN gloss or
        /// metallic leaves that value unchanged. Nothing visible changes until ApplySkinColorSeq
        /// rebuilds the textures.
        /// </summary>
        private static void PresetSkinColors(ChaControl cha0, float r, float g, float b, float gloss, float metallic)
        {
            ChaFileBody body = cha0.chaFile.custom.body;
            Color color = body.skinColor;
            color.r = r;
            color.g = g;
            color.b = b;
            body.skinColor = color;
            if (!float.IsNaN(gloss))
                body.skinGlossPower = gloss;
            if (!float.IsNaN(metallic))
                body.skinMetallicPower = metallic;
        }

        /// <summary>
        /// Flags the body color for update and rebuilds the body texture, then does the same for
        /// the face.
        /// </summary>
        private static void ApplySkinColorSeq(ChaControl cha0)
        {
            cha0.AddUpdateCMBodyColorFlags(true, false, false, false);
            cha0.CreateBodyTexture();
            cha0.AddUpdateCMFaceColorFlags(true, false, false, false, false, false, false);
            cha0.CreateFaceTexture();
        }

        /// <summary>
        /// Looks up the public loadEnd property once by reflection and caches the result. Without
        /// it, loading counts as finished once WaitSeconds have passed since _applyStamp, with a
        /// one-time log. Any exception counts as finished, so polling loops end instead of
        /// spinning.
        /// </summary>
        private static bool LoadFinished(ChaControl cha)
        {
            try
            {
                if (!_loadFlagProbed)
                {
                    _loadFlagProbed = true;
                    _loadEndProp = typeof(ChaControl).GetProperty("loadEnd", BindingFlags.Instance | BindingFlags.Public);
                }
                if (_loadEndProp == null)
                {
                    if (!_loadFlagWarned)
                    {
                        _loadFlagWarned = true;
                        Log("[SlotCmd] render: loadEnd 属性探测失败，换装后固定等待 CamWaitSeconds");
                    }
                    return Time.realtimeSinceStartup - _applyStamp >= WaitSeconds;
                }
                return (bool)_loadEndProp.GetValue(cha, null);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Finds the DragAndDrop.DragAndDrop type by name and a static OnFiles method with one
        /// parameter that can take a List&lt;string&gt;, then calls it with the absolute path.
        /// Returns false when the type or method is missing or the call throws; the exception is
        /// logged.
        /// </summary>
        private static bool SimulateDropFile(string path)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                Log("[SlotCmd] simulate drop enter: " + fullPath);
                Type dropType = AccessTools.TypeByName("DragAndDrop.DragAndDrop");
                if (dropType == null)
                {
                    Log("[SlotCmd] simulate drop failed: DragAndDrop.DragAndDrop type not found");
                    return false;
                }
                MethodInfo onFiles = dropType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "OnFiles" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(List<string>)));
                if (onFiles == null)
                {
                    Log("[SlotCmd] simulate drop failed: DragAndDrop.OnFiles not found");
                    return false;
                }
                List<string> files = new List<string> { fullPath };
                onFiles.Invoke(null, new object[] { files });
                Log("[SlotCmd] simulate drop invoked: " + fullPath);
                return true;
            }
            catch (Exception ex)
            {
                Log("[SlotCmd] simulate drop exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// The thread-pool item sleeps 5 seconds before deleting, so the caller returns at once;
        /// errors are only logged.
        /// </summary>
        private static void QueueDeleteTempFile(string path)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Thread.Sleep(5000);
                    if (File.Exists(path))
                        File.Delete(path);
                    Log("[SlotCmd] temp card deleted: " + path);
                }
                catch (Exception ex)
                {
                    Log("[SlotCmd] temp card delete failed: " + path + " err=" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Tracks a load in two phases that share one 120-second limit: first until LoadFinished
        /// differs from its value at the start, then until it is true. If it starts true, it waits
        /// for loading to begin and then to end. It only logs the outcome.
        /// </summary>
        private IEnumerator TrackDropReady(ChaControl cha, string label)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool initial = LoadFinished(cha);
            Log("[SlotCmd] drop ready track start initial=" + initial + " label=" + label);
            while (LoadFinished(cha) == initial && sw.ElapsedMilliseconds < 120000L)
                yield return null;
            while (!LoadFinished(cha) && sw.ElapsedMilliseconds < 120000L)
                yield return null;
            bool finished = LoadFinished(cha);
            Log("[SlotCmd] drop ready track finished: " + finished + " ms=" + sw.ElapsedMilliseconds + " label=" + label);
        }

        /// <summary>
        /// Picks an overload by reflection: same name, not generic, and at least as many parameters
        /// as arguments. Each non-null argument must fit its parameter directly or by
        /// int→long/float/double or float→double widening, and a null matches any type. The match
        /// with the fewest parameters wins; ties keep GetMethods order. Missing trailing parameters
        /// get their defaults, or null.
        /// </summary>
        private static object InvokeChaFile(ChaFile f, string name, params object[] args)
        {
            var candidates = f.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == name && !m.IsGenericMethodDefinition)
                .Select(m => new { Method = m, Parameters = m.GetParameters() })
                .Where(x => x.Parameters.Length >= args.Length)
                .Where(x =>
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        Type paramType = x.Parameters[i].ParameterType;
                        object arg = args[i];
                        if (arg == null)
                            continue;
                        if (paramType.IsInstanceOfType(arg))
                            continue;
                        if (arg is int && (paramType == typeof(long) || paramType == typeof(float) || paramType == typeof(double)))
                            continue;
                        if (arg is float && paramType == typeof(double))
                            continue;
                        return false;
                    }
                    return true;
                })
                .OrderBy(x => x.Parameters.Length)
                .ToList();
            if (candidates.Count == 0)
                throw new Exception("ChaFile 无匹配重载: " + name + "（" + args.Length + " 实参）");

            MethodInfo method = candidates[0].Method;
            ParameterInfo[] ps = method.GetParameters();
            object[] callArgs = new object[ps.Length];
            Array.Copy(args, callArgs, args.Length);
            for (int i = args.Length; i < ps.Length; i++)
                callArgs[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            return method.Invoke(f, callArgs);
        }

        /// <summary>
        /// Saves the current character to _backupPath through a SaveFile overload taking a path and
        /// 0; failures propagate to the caller.
        /// </summary>
        internal string DoRenderInit(ChaControl cha)
        {
            InvokeChaFile(cha.chaFile, "SaveFile", _backupPath, 0);
            return "backup -> " + _backupPath;
        }

        /// <summary>
        /// Loads the backup when it exists, always reloads the character, then deletes the backup
        /// and ignores delete errors. A load failure or a missing backup does not throw; it is
        /// returned as a warning text.
        /// </summary>
        internal string DoRenderEnd(ChaControl cha)
        {
            string warning = null;
            if (File.Exists(_backupPath))
            {
                try
                {
                    InvokeChaFile(cha.chaFile, "LoadFile", _backupPath);
                }
                catch (Exception ex)
                {
                    // GetBaseException gives the innermost exception's message.
                    warning = ex.GetBaseException().Message;
                }
            }
            else
            {
                warning = "备份文件不存在（renderinit 未成功？）";
            }
            cha.Reload(false, false, false, false, true);
            try
            {
                File.Delete(_backupPath);
            }
            catch
            {
            }
            if (warning != null)
            {
                LogWarn("[SlotCmd] renderend 恢复告警: " + warning + "（已尽力 Reload，如不符请手动重载角色）");
                return "restored with warning: " + warning;
            }
            return "restored";
        }

        /// <summary>
        /// No deadline is set and nothing waits on its task, so results and errors go only to
        /// whatever the work itself does.
        /// </summary>
        private void Enqueue(Func<string> work)
        {
            _jobs.Enqueue(new Job
            {
                Work = work,
                Tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)
            });
        }

        /// <summary>
        /// Blocks the HTTP thread up to budgetSec; the job's Deadline is 5 seconds later than that.
        /// On timeout the client gets 503, and the queued job is not removed. Binary output in
        /// job.Bin takes precedence over the text result.
        /// </summary>
        private void EnqueueAndWait(HttpListenerContext ctx, Func<string> work, int budgetSec = 10)
        {
            Job job = new Job
            {
                Work = work,
                Tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously),
                Deadline = DateTime.UtcNow.AddSeconds(budgetSec + 5)
            };
            _jobs.Enqueue(job);
            if (job.Tcs.Task.Wait(TimeSpan.FromSeconds(budgetSec)))
            {
                try
                {
                    if (job.Bin != null)
                        SafeWriteBin(ctx, 200, job.Bin, "image/png");
                    else
                        SafeWrite(ctx, 200, job.Tcs.Task.Result);
                }
                catch (Exception e)
                {
                    LogWarn("[SlotCmd] http: 处理异常 " + ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + "\n" + FullError(e));
                    SafeWrite(ctx, 500, Json.Err(FullError(e)));
                }
            }
            else
            {
                SafeWrite(ctx, 503, Json.Err("game main thread busy, timeout"));
            }
        }

        /// <summary>
        /// Encodes as UTF-8 and sets the length before writing. Closing the output stream ends the
        /// response, and send failures are only logged.
        /// </summary>
        private void SafeWrite(HttpListenerContext ctx, int code, string json)
        {
            try
            {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                LogWarn("[SlotCmd] http: 响应发送失败: " + ex.GetBaseException().Message);
            }
        }
    }
}
