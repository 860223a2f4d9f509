using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AIChara;
using BepInEx;
using CharaCustom;
using HarmonyLib;
using UnityEngine;

namespace HS2_ZALNEZOSlotCommandServer
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// 库卡拖拽：Harmony 前置挂在原版 DragAndDrop.OnFiles 上。库卡由本插件应用到捏人角色并回显，
        /// 不再交给原逻辑；其余文件照常交回原逻辑。
        /// </summary>
        internal static class LibraryDragHook
        {
            static bool _installed;
            static float _nextTry;

            public static void Install()
            {
                if (_installed) return;
                Type t = AccessTools.TypeByName("DragAndDrop.DragAndDrop");
                if (t == null) return;
                _installed = true;
                try
                {
                    MethodInfo onFiles = AccessTools.Method(t, "OnFiles", new[] { typeof(List<string>) });
                    new Harmony("HS2_ZALNEZOSlotCommandServer.librarydrag").Patch(onFiles, prefix: new HarmonyMethod(typeof(LibraryDragHook), "Prefix"));
                    Log("[SlotCmd] library drag: Harmony prefix 已挂载 DragAndDrop.OnFiles");
                }
                catch (Exception ex) { LogWarn("[SlotCmd] library drag 补丁挂载失败: " + ex.Message); }
            }

            // 每帧调用：DragAndDrop 晚于本插件加载时补挂；挂上后不再做事（未挂时每秒探测一次）
            public static void InstallTick()
            {
                if (_installed || Time.unscaledTime < _nextTry) return;
                _nextTry = Time.unscaledTime + 1f;
                Install();
            }

            static bool Prefix(List<string> aFiles)
            {
                if (aFiles == null) return true;
                ChaControl cha = CustomBase.Instance != null ? CustomBase.Instance.chaCtrl : null;
                List<string> lib = new List<string>();
                foreach (string f in aFiles)
                {
                    try { if (File.Exists(f) && LibraryCard.IsLibrary(File.ReadAllBytes(f))) lib.Add(f); }
                    catch { }
                }
                foreach (string f in lib)
                {
                    aFiles.Remove(f);
                    string name = Path.GetFileName(f);
                    try
                    {
                        if (cha == null) throw new Exception("当前不在捏人界面");
                        string msg = LibraryCard.Apply(cha, f, true);
                        MannequinReapply(cha);
                        NotifyDrag(true, name + " → " + msg);
                    }
                    catch (Exception ex) { NotifyDrag(false, name + " → " + ex.GetBaseException().Message); }
                }
                // 其余文件（角色卡等）交回原逻辑，并跟踪其加载完成
                if (aFiles.Count == 0) return false;
                if (cha != null && _instance != null) _instance.StartCoroutine(_instance.TrackDropReady(cha, string.Join(", ", aFiles)));
                return true;
            }
        }
    }
}
