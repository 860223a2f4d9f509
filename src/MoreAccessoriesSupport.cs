using System;
using System.Collections;
using System.Reflection;
using AIChara;
using UnityEngine;

namespace HS2_ZALNEZOSlotCommandServer
{
    /// <summary>
    /// 饰品槽 0-19 属穿搭自身；20 起归 MoreAccessories 插件（运行时按类型名反射，不硬引用）：
    /// MoreAccessories._self.GetCharaData(cha) 的 parts / objAccessory / cmpAccessory 列表，下标 = 槽 - 20。
    /// </summary>
    internal static class MoreAccessoriesSupport
    {
        static Type _maType;

        static object Self
        {
            get
            {
                // Only a found type is cached, so a plug-in loaded later is still picked up.
                if (_maType == null)
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        _maType = asm.GetType("MoreAccessoriesAIS.MoreAccessories");
                        if (_maType != null) break;
                    }
                FieldInfo f = _maType != null ? _maType.GetField("_self", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                return f != null ? f.GetValue(null) : null;
            }
        }

        public static bool Available { get { return Self != null; } }

        static object Data(ChaControl cha, int slot)
        {
            object self = Self;
            if (self == null) throw new Exception("slot>=20 requires MoreAccessories plugin（槽 " + slot + "）");
            object d = self.GetType().GetMethod("GetCharaData").Invoke(self, new object[] { cha });
            if (d == null) throw new Exception("MoreAccessories 无此角色的扩展饰品数据（槽 " + slot + "）");
            return d;
        }

        static IList List(object data, string name) { return (IList)data.GetType().GetField(name).GetValue(data); }

        /// <summary>槽总数：20 + 扩展槽数；插件不在时为 20。</summary>
        public static int AccCapacity(ChaControl cha)
        {
            return Available ? 20 + List(Data(cha, 20), "parts").Count : 20;
        }

        /// <summary>扩展槽补建到至少含 slot：新 PartsInfo（空件）与空的对象/组件位。</summary>
        public static void GrowMaSlots(ChaControl cha, int slot)
        {
            object d = Data(cha, slot);
            IList parts = List(d, "parts"), objs = List(d, "objAccessory"), cmps = List(d, "cmpAccessory");
            while (parts.Count <= slot - 20) parts.Add(new ChaFileAccessory.PartsInfo());
            while (objs.Count < parts.Count) objs.Add(null);
            while (cmps.Count < parts.Count) cmps.Add(null);
        }

        public static ChaFileAccessory.PartsInfo GetPartsInfo(ChaControl cha, int slot)
        {
            if (slot < 20) return cha.nowCoordinate.accessory.parts[slot];
            GrowMaSlots(cha, slot);
            return (ChaFileAccessory.PartsInfo)List(Data(cha, slot), "parts")[slot - 20];
        }

        public static CmpAccessory GetCmpAccessory(ChaControl cha, int slot)
        {
            if (slot < 20) return cha.cmpAccessory[slot];
            IList l = List(Data(cha, slot), "cmpAccessory");
            return slot - 20 < l.Count ? l[slot - 20] as CmpAccessory : null;
        }

        public static GameObject GetObjAccessory(ChaControl cha, int slot)
        {
            if (slot < 20) return cha.objAccessory[slot];
            IList l = List(Data(cha, slot), "objAccessory");
            return slot - 20 < l.Count ? l[slot - 20] as GameObject : null;
        }
    }
}
