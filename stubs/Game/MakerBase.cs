// Stand-in for the game's character maker (namespace CharaCustom): CustomBase, CustomControl and its background board, the select lists and the clothes/hair/accessory panels.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AIChara;
using UnityEngine;

namespace CharaCustom
{
    /// <summary>
    /// Models the character maker's state. CustomBase holds the character, its control, light and
    /// pose. On each Update it refreshes the panels when one of its flags is set, clearing the flag
    /// first so a request triggers one refresh. Each panel derives from CvsBase and reads the
    /// selected id for its slot from the character. Panels build their item lists from the
    /// catalogue through CreateSelectList. CustomControl gives both gradient ends of its board one
    /// colour.
    /// </summary>
    public class CustomSelectInfo
    {
        public int id;
        public string name;
        public string assetBundle;
        public string assetName;
    }

    public class CustomBase : Singleton<CustomBase>
    {
        bool play = true;
        public ChaControl chaCtrl { get; internal set; }
        public CustomControl customCtrl { get; internal set; }
        public Light lightCustom { get; internal set; }
        public int poseNo { get; private set; } = 1;
        public bool updateCustomUI { get; set; }
        public bool forceUpdateAcsList { get; set; }

        public bool playPoseAnime
        {
            get => play;
            set { play = value; if (chaCtrl != null && chaCtrl.animBody != null) chaCtrl.animBody.speed = value ? 1f : 0f; }
        }

        /// <summary>Loads the maker's pose controller and plays pose <paramref name="no"/>.</summary>
        public void ChangeAnimationNo(int no, bool mannequin = false)
        {
            poseNo = no;
            if (chaCtrl == null) return;
            chaCtrl.LoadAnimation("custom/custom_anime.unity3d", chaCtrl.sex == 0 ? "custom_pose_m" : "custom_pose_f", "");
            chaCtrl.AnimPlay("pose_" + no);
            playPoseAnime = play;
        }

        public void ChangeAcsSlotName(int slotNo)
        {
            foreach (var a in FindObjectsOfType<CvsA_Slot>()) if (slotNo < 0 || a.SNo == slotNo) a.UpdateCustomUI();
        }

        public void SetUpdateToggleSetting()
        {
            foreach (var c in FindObjectsOfType<CvsC_Clothes>()) c.UpdateCustomUI();
        }

        void Update()
        {
            if (forceUpdateAcsList) { forceUpdateAcsList = false; foreach (var a in FindObjectsOfType<CvsA_Slot>()) a.UpdateAcsList(-1); }
            if (!updateCustomUI) return;
            updateCustomUI = false;
            foreach (var p in FindObjectsOfType<CvsBase>()) p.UpdateCustomUI();
        }
    }

    public class CustomControl : MonoBehaviour
    {
        Renderer rendBG;
        public bool draw3D;

        internal void SetBoard(Renderer board) { rendBG = board; }

        /// <summary>The maker's own background colour control: both ends of the board's gradient take the colour.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeBGColor(Color color)
        {
            if (rendBG == null) return;
            var m = rendBG.material;
            m.SetColor("_Color", color);
            if (m.HasProperty("_Color2")) m.SetColor("_Color2", color);
        }
    }

    /// <summary>A maker panel; <see cref="SNo"/> is its slot and <see cref="category"/> the list it shows.</summary>
    public abstract class CvsBase : MonoBehaviour
    {
        public int SNo;
        internal ChaListDefine.CategoryNo category;
        internal List<CustomSelectInfo> items;
        internal int selectedId = -1;

        protected static ChaControl Cha => Singleton<CustomBase>.Instance != null ? Singleton<CustomBase>.Instance.chaCtrl : null;

        public abstract void UpdateCustomUI();

        /// <summary>The select list of a catalogue category: id, name and thumbnail of each item; with a limit key, items whose value there is 0 are left out.</summary>
        public static List<CustomSelectInfo> CreateSelectList(ChaListDefine.CategoryNo cate, ChaListDefine.KeyType limitKey = ChaListDefine.KeyType.Unknown)
        {
            var list = new List<CustomSelectInfo>();
            var infos = GameStandIn.Catalog.Lists.GetCategoryInfo(cate);
            if (infos == null) return list;
            foreach (var info in infos.Values)
            {
                if ((int)limitKey >= 0 && limitKey != ChaListDefine.KeyType.Unknown && info.GetInfoInt(limitKey) == 0) continue;
                list.Add(new CustomSelectInfo { id = info.Id, name = info.Name, assetBundle = info.GetInfo(ChaListDefine.KeyType.ThumbAB), assetName = info.GetInfo(ChaListDefine.KeyType.ThumbTex) });
            }
            return list;
        }
    }

    public class CvsC_Clothes : CvsBase
    {
        public void UpdateClothesList() { items = CreateSelectList(category); }
        public override void UpdateCustomUI() { if (Cha != null) selectedId = Cha.nowCoordinate.clothes.parts[SNo].id; }
    }

    public class CvsH_Hair : CvsBase
    {
        public void UpdateHairList() { items = CreateSelectList(category); }
        public override void UpdateCustomUI() { if (Cha != null) selectedId = Cha.chaFile.custom.hair.parts[SNo].id; }
    }

    public class CvsA_Slot : CvsBase
    {
        public void UpdateAcsList(int forceNo = -1)
        {
            if (Cha == null) return;
            items = CreateSelectList((ChaListDefine.CategoryNo)(forceNo >= 0 ? forceNo : Cha.nowCoordinate.accessory.parts[SNo].type));
        }
        public override void UpdateCustomUI() { if (Cha != null) selectedId = Cha.nowCoordinate.accessory.parts[SNo].id; }
    }
}
