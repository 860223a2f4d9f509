/*
 * Re-applies a stored mannequin spec to a character after apply, and logs a one-line debug
 * snapshot of lighting, background and character look. MannequinReapply passes the shared
 * _mannequinQp field and the scene's CustomBase to ApplyMannequinSpec, and logs only failed items.
 * PrintShotSnapshot reads the custom scene's light and reflected fields when a CustomBase with a
 * light exists, and otherwise reads the scene type, camera and Config background colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Manager;
using UnityEngine;
using UnityEngine.UI;
using AIChara;
using CharaCustom;
using HarmonyLib;
using GameObject = UnityEngine.GameObject;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        // 校光：人台 apply 后按档案重打
        public static void MannequinReapply(ChaControl cha)
        {
            // Does nothing until a spec is stored in _mannequinQp or when the character is null.
            if (_mannequinQp == null || cha == null) return;
            Log("[校光] 人台重打（apply 后）: " + cha.name);
            List<string> applied = new List<string>();
            List<string> failed = new List<string>();
            // FindObjectOfType can return null outside the editor scene, and that null is passed
            // on unchanged; applied items are collected but not logged.
            ApplyMannequinSpec(cha, _mannequinQp, UnityEngine.Object.FindObjectOfType<CustomBase>(), applied, failed);
            if (failed.Count > 0) Log("[校光] 人台重打失败项: " + string.Join("；", failed.ToArray()));
        }

        // 校光调试快照
        //  - 有 CustomBase 及其灯光时打印灯光/背景/draw3D；否则打印场景、相机背景色与 Config 背景色；
        //    另打印目标角色的皮肤/乳头/唇/姿势动画
        private void PrintShotSnapshot()
        {
            // Any exception drops the whole snapshot and logs only its message.
            try
            {
                StringBuilder sb = new StringBuilder("[快照]");
                CustomBase cb = UnityEngine.Object.FindObjectOfType<CustomBase>();
                ChaControl cc = GetTarget(0);
                if (cb != null && cb.lightCustom != null)
                {
                    var lc = cb.lightCustom;
                    sb.Append(" 灯光=").Append(lc.color).Append("强").Append(lc.intensity.ToString("0.##"));
                    var cus = cb.customCtrl;
                    if (cus != null)
                    {
                        // Default reflection binding finds only public instance fields, and a
                        // missing field just skips that part.
                        var ft = cus.GetType().GetField("rendBG");
                        Renderer rendBG = ft != null ? ft.GetValue(cus) as Renderer : null;
                        if (rendBG != null)
                        {
                            var mat = rendBG.material;
                            // Prefers the shader's _Color2 when present, else the main color.
                            sb.Append(" 背景=").Append(mat.HasProperty("_Color2") ? mat.GetColor("_Color2").ToString() : mat.color.ToString());
                        }
                        var f3 = cus.GetType().GetField("draw3D");
                        if (f3 != null) sb.Append(" draw3D=").Append(f3.GetValue(cus));
                    }
                }
                else
                {
                    HSceneSprite hs = UnityEngine.Object.FindObjectOfType<HSceneSprite>();
                    sb.Append(hs != null ? " 场景=主游戏/H" : " 场景=?无CustomBase无HSceneSprite");
                    if (Camera.main != null) sb.Append(" 相机bg=").Append(Camera.main.backgroundColor);
                    sb.Append(" Config.bg=").Append(Manager.Config.GraphicData.BackColor);
                }
                if (cc != null)
                {
                    var body = cc.chaFile.custom.body;
                    sb.Append(" 皮肤=").Append(body.skinColor).Append(" 乳头a=").Append(body.nipColor.a.ToString("0.##"));
                    sb.Append(" 唇=").Append(cc.chaFile.custom.face.makeup.lipId);
                    // Without a CustomBase a placeholder text is printed instead of the pose.
                    sb.Append(" 姿势动画=").Append(cb != null ? cb.playPoseAnime.ToString() : "(animBody 反射)");
                }
                Log(sb.ToString());
            }
            catch (Exception e) { Log("[快照] 失败: " + e.Message); }
        }
    }

}
