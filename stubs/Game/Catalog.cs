// Stand-in for the game's item lists and asset loading (AIChara.ChaListDefine, ChaListControl, ListInfoBase, CommonLib):
// a small item catalogue; prefabs carry the item's Cmp* component with its default colours, art is a blank placeholder.
using System;
using System.Collections.Generic;
using System.Linq;
using AIChara;
using UnityEngine;

namespace AIChara
{
    public static class ChaListDefine
    {
        public enum CategoryNo
        {
            mole_layout = 6, facepaint_layout = 7, bodypaint_layout = 8,
            mo_head = 110, mo_f_skin, mo_f_detail, mo_beard = 121, mo_b_skin = 131, mo_b_detail, mo_sunburn,
            mo_top = 140, mo_bot, mo_gloves = 144, mo_shoes = 147,
            fo_head = 210, fo_f_skin, fo_f_detail, fo_b_skin = 231, fo_b_detail, fo_sunburn,
            co_top = 240, co_bot, co_inner_t, co_inner_b, co_gloves, co_panst, co_socks, co_shoes,
            hair_back = 300, hair_front, hair_side, hair_option, hair_color = 305, hair_mesh,
            paint = 313, eyebrow, eyelashes, eyeshadow, pupil, iris, eye_hl, cheek, lip = 322, mole,
            nip = 334, underhair, pattern = 348,
            ao_none = 350, ao_head, ao_ear, ao_glasses, ao_face, ao_neck, ao_shoulder, ao_chest, ao_waist, ao_back, ao_arm, ao_hand, ao_leg, ao_tummy,
        }

        public enum KeyType
        {
            Unknown = -1, Category = 1, ID = 3, Kind = 4, Possess = 5, Name = 6,
            MainAB = 15, MainObj = 16, Parent = 30, ThumbAB = 85, ThumbTex = 86,
        }
    }

    public class ListInfoBase
    {
        readonly Dictionary<int, string> info;
        internal ListInfoBase(Dictionary<int, string> info) { this.info = info; }
        public int Category => GetInfoInt(ChaListDefine.KeyType.Category);
        public int Id => GetInfoInt(ChaListDefine.KeyType.ID);
        public int Kind => GetInfoInt(ChaListDefine.KeyType.Kind);
        public string Name => GetInfo(ChaListDefine.KeyType.Name);
        public string GetInfo(ChaListDefine.KeyType type) => info.TryGetValue((int)type, out var v) ? v : "0";
        public int GetInfoInt(ChaListDefine.KeyType type) => int.TryParse(GetInfo(type), out var v) ? v : -1;
    }

    public class ChaListControl
    {
        static readonly Dictionary<int, ListInfoBase> none = new Dictionary<int, ListInfoBase>();
        /// <summary>
        /// This stub serves the fixed rows built in GameStandIn.Catalog rather than lists loaded
        /// from the game's list files.
        /// </summary>
        public Dictionary<int, ListInfoBase> GetCategoryInfo(ChaListDefine.CategoryNo type) =>
            GameStandIn.Catalog.ByCat.TryGetValue((int)type, out var d) ? d : none;
        public ListInfoBase GetListInfo(ChaListDefine.CategoryNo type, int id) => GetCategoryInfo(type).TryGetValue(id, out var li) ? li : null;
    }
}

public static class CommonLib
{
    /// <summary>
    /// This stub ignores manifestName and reads no asset bundle: a texture comes back as a blank
    /// placeholder, a GameObject is built from its catalogue row, and a bundle and asset pair that
    /// matches no row gives null.
    /// </summary>
    public static T LoadAsset<T>(string assetBundleName, string assetName, bool clone = false, string manifestName = "") where T : UnityEngine.Object =>
        GameStandIn.Catalog.Load(typeof(T), assetBundleName, assetName, clone) as T;
}

public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; private set; }
    protected virtual void Awake() { if (Instance == null) Instance = this as T; }
}

namespace GameStandIn
{
    /// <summary>One catalogue item. Built-in names end in U+180E; a mod item has its Sideloader guid and its id inside the mod.</summary>
    public sealed class CatalogRow
    {
        public int Cat, Id, ModSlot;
        public string Name, Guid, Parent, MainAB, MainObj, ThumbAB, ThumbTex;
        public Color[] Colors;
    }

    public static class Catalog
    {
        public static readonly List<CatalogRow> Rows = new List<CatalogRow>();
        public static readonly ChaListControl Lists = new ChaListControl();
        internal static readonly Dictionary<int, Dictionary<int, ListInfoBase>> ByCat = new Dictionary<int, Dictionary<int, ListInfoBase>>();
        static readonly Dictionary<string, CatalogRow> byMain = new Dictionary<string, CatalogRow>(), byThumb = new Dictionary<string, CatalogRow>();
        static readonly Dictionary<CatalogRow, GameObject> prefabs = new Dictionary<CatalogRow, GameObject>();
        internal static readonly Color Blank = new Color(0.8f, 0.8f, 0.8f, 1f);
        static Texture2D mainTex;

        /// <summary>The factory presets: bundle, asset, sex.</summary>
        internal static readonly (string ab, string asset, byte sex)[] Presets =
            { ("custom/00/presets_f_00.unity3d", "ill_Default_Female", 1), ("custom/00/presets_m_00.unity3d", "ill_Default_Male", 0) };

        static Catalog()
        {
            C(240, 1, "Blouse", 0xE6E6F0, 0x3C3C50, 0xB43232); C(240, 2, "Sailor top", 0xF5F5F5, 0x1E2850, 0xC81E1E); C(240, 3, "Knit sweater", 0xC8AA82, 0x8C6446, 0xF0E6D2);
            M(240, 1000001, "Lace top", "com.example.lacetop", 1, 0xFAF0FA, 0xDCB4DC, 0x503C50);
            C(241, 1, "Pleated skirt", 0x283C64, 0x141E32, 0xDCDCDC); C(241, 2, "Jeans", 0x3C5A8C, 0xC8A050, 0x1E2D46); C(241, 3, "Shorts", 0x5A6E46, 0x323C28, 0xE6E6E6);
            C(242, 1, "Bra", 0xFFFFFF, 0xF0C8D2, 0xC8C8C8); C(242, 2, "Sports bra", 0x323232, 0x5A5A5A, 0xFFFFFF);
            C(243, 1, "Panties", 0xFFFFFF, 0xF0C8D2, 0xC8C8C8); C(243, 2, "Boyshorts", 0x323232, 0x5A5A5A, 0xFFFFFF);
            C(244, 1, "Gloves", 0xFAFAFA, 0xC8C8C8, 0x646464); C(244, 2, "Arm warmers", 0x1E1E1E, 0x505050, 0xA0A0A0);
            C(245, 1, "Tights", 0x282828, 0x141414, 0x505050); C(245, 2, "Fishnet tights", 0x191919, 0x3C3C3C, 0x787878);
            C(246, 1, "Knee socks", 0x1E1E28, 0xFFFFFF, 0x646464); C(246, 2, "Ankle socks", 0xFFFFFF, 0xC8C8C8, 0x3C3C3C);
            C(247, 1, "Loafers", 0x3C2814, 0x1E140A, 0xB4B4B4); C(247, 2, "Sneakers", 0xF0F0F0, 0xC81E1E, 0x323232);
            C(140, 1, "Shirt", 0xF0F0F0, 0x505064, 0x1E1E1E); C(140, 2, "Jacket", 0x32323C, 0x1E1E28, 0xB4B4B4);
            C(141, 1, "Slacks", 0x282832, 0x14141E, 0x787878); C(141, 2, "Jeans", 0x3C5A8C, 0xC8A050, 0x1E2D46);
            C(144, 1, "Leather gloves", 0x1E1E1E, 0x3C3C3C, 0x969696);
            C(147, 1, "Shoes", 0x1E140A, 0x0A0A0A, 0xB4B4B4); C(147, 2, "Boots", 0x503C28, 0x281E14, 0x969696);
            C(300, 1, "Long straight", 0xF0E6DC, 0x3C3C3C, 0xC8C8C8); C(300, 2, "Ponytail", 0xC81E3C, 0xFFFFFF, 0x1E1E1E); C(300, 3, "Bob");
            C(301, 1, "Bangs"); C(301, 2, "Side-swept"); C(302, 1, "Side locks"); C(302, 2, "Braids"); C(303, 1, "Ahoge"); C(303, 2, "Hair bun", 0x1E1E64, 0xDCDCDC, 0x8C8C8C);
            C(350, 0, "None");
            string[] acc = { "Ribbon", "Hairpin", "Earrings", "Ear cuffs", "Glasses", "Sunglasses", "Face mask", "Eye patch", "Choker", "Necklace", "Shoulder pad", "Epaulette",
                "Brooch", "Corsage", "Belt", "Waist bow", "Wings", "Backpack", "Armband", "Arm ring", "Ring", "Wristwatch", "Garter", "Anklet", "Navel piercing", "Tummy chain" };
            uint[] pal = { 0xC83232, 0x3264C8, 0xE6C84B, 0x32A05A, 0x8C3CB4, 0xF08CB4, 0x505050 };
            for (int i = 0; i < acc.Length; i++) C(351 + i / 2, 1 + i % 2, acc[i], pal[i % 7], pal[(i + 3) % 7], 0xFFFFFF, 0xF0F0F0);
            M(351, 1000001, "Star hairpin", "com.example.starpin", 1, 0xFFD700, 0xFFFFFF, 0x323232, 0xFFFFFF);
            var fb = new (int, string)[] { (110, "Male face"), (111, "Male face skin"), (112, "Male face detail"), (121, "Beard"), (131, "Male body skin"), (132, "Male body detail"),
                (133, "Male tan lines"), (210, "Face"), (211, "Face skin"), (212, "Face detail"), (231, "Body skin"), (232, "Body detail"), (233, "Tan lines"), (313, "Paint"),
                (314, "Eyebrows"), (315, "Eyelashes"), (316, "Eyeshadow"), (317, "Pupil"), (318, "Iris"), (319, "Eye highlight"), (320, "Blush"), (322, "Lipstick"), (323, "Mole"),
                (334, "Nipples"), (335, "Pubic hair"), (348, "Pattern"), (305, "Hair colour"), (306, "Hair texture"), (6, "Mole layout"), (7, "Face paint layout"), (8, "Body paint layout") };
            foreach (var (cat, label) in fb) { C(cat, 1, label + " A"); C(cat, 2, label + " B"); }
        }

        static bool Wearable(int cat) => cat >= 140 && cat <= 147 || cat >= 240 && cat <= 247 || cat >= 300 && cat <= 303 || cat >= 351 && cat <= 363;

        /// <summary>The default anchor of an accessory category.</summary>
        internal static string AcsParent(int cat) => cat >= 351 && cat <= 363 ? ChaAccessoryDefine.AccessoryParentName[new[] { 1, 2, 4, 5, 6, 7, 9, 10, 11, 12, 14, 16, 18 }[cat - 351]] : null;

        static void C(int cat, int id, string name, params uint[] rgb) => Add(cat, id, name + "\u180E", null, 0, rgb);
        static void M(int cat, int id, string name, string guid, int slot, params uint[] rgb) => Add(cat, id, name, guid, slot, rgb);

        static void Add(int cat, int id, string name, string guid, int modSlot, uint[] rgb)
        {
            string cn = ((ChaListDefine.CategoryNo)cat).ToString(), asset = cn + "_" + id.ToString("D3");
            var r = new CatalogRow { Cat = cat, Id = id, Name = name, Guid = guid, ModSlot = modSlot, Parent = AcsParent(cat),
                Colors = rgb.Select(c => new Color((c >> 16 & 255) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f, 1f)).ToArray() };
            if (cat != 350) { r.ThumbAB = "chara/thumb/" + cn + "_00.unity3d"; r.ThumbTex = "thumb_" + asset; byThumb[r.ThumbAB + "|" + r.ThumbTex] = r; }
            if (Wearable(cat)) { r.MainAB = guid != null ? "chara/mod/" + guid + ".unity3d" : "chara/" + cn + "_00.unity3d"; r.MainObj = asset; byMain[r.MainAB + "|" + r.MainObj] = r; }
            var info = new Dictionary<int, string> { [1] = cat.ToString(), [3] = id.ToString(), [4] = "0", [5] = "1", [6] = name };
            void Key(ChaListDefine.KeyType k, string v) { if (v != null) info[(int)k] = v; }
            Key(ChaListDefine.KeyType.MainAB, r.MainAB); Key(ChaListDefine.KeyType.MainObj, r.MainObj); Key(ChaListDefine.KeyType.Parent, r.Parent);
            Key(ChaListDefine.KeyType.ThumbAB, r.ThumbAB); Key(ChaListDefine.KeyType.ThumbTex, r.ThumbTex);
            if (!ByCat.TryGetValue(cat, out var d)) ByCat[cat] = d = new Dictionary<int, ListInfoBase>();
            d[id] = new ListInfoBase(info);
            Rows.Add(r);
        }

        public static CatalogRow Find(int cat, int id) => Rows.FirstOrDefault(r => r.Cat == cat && r.Id == id);

        internal static UnityEngine.Object Load(Type t, string ab, string asset, bool clone)
        {
            string key = ab + "|" + asset;
            if (typeof(Texture).IsAssignableFrom(t) && byThumb.TryGetValue(key, out var tr)) return Placeholder(128, 128, tr.ThumbTex);
            if (t != typeof(GameObject) || !byMain.TryGetValue(key, out var row)) return null;
            if (clone) return Build(row);
            // Without clone, the stub returns one cached object per row, kept inactive and across
            // scene loads, in place of the bundle's prefab asset.
            lock (prefabs)
            {
                if (!prefabs.TryGetValue(row, out var go) || go == null)
                {
                    prefabs[row] = go = Build(row);
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                }
                return go;
            }
        }

        internal static Texture2D Placeholder(int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.SetPixels(Enumerable.Repeat(Blank, w * h).ToArray());
            tex.Apply();
            return tex;
        }

        static Material Mat(string shader, string name)
        {
            if (mainTex == null) mainTex = Placeholder(64, 64, "tex_main");
            var m = new Material(Shader.Find(shader)) { name = name };
            m.SetTexture("_MainTex", mainTex);
            return m;
        }

        static SkinnedMeshRenderer Rend(GameObject parent, string name, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMaterial = m;
            return r;
        }

        static Color Col(CatalogRow r, int i) => i < r.Colors.Length ? r.Colors[i] : Color.white;

        /// <summary>Builds the item's object: its renderers and its Cmp* component holding the item's defaults.</summary>
        internal static GameObject Build(CatalogRow r)
        {
            var go = new GameObject(r.MainObj);
            if (r.Cat >= 300 && r.Cat <= 303)
            {
                var h = go.AddComponent<CmpHair>();
                h.rendHair = new Renderer[] { Rend(go, "o_hair_" + r.MainObj, Mat("Stand-in/Hair", r.MainObj)) };
                var am = Mat("Stand-in/Item", r.MainObj + "_acs");
                h.acsDefColor = new Color[3];
                for (int i = 0; i < 3; i++) { h.acsDefColor[i] = Col(r, i); am.SetColor(i == 0 ? "_Color" : "_Color" + (i + 1), h.acsDefColor[i]); }
                h.rendAccessory = r.Colors.Length > 0 ? new Renderer[] { Rend(go, "o_hairacs_" + r.MainObj, am) } : new Renderer[0];
                h.useMesh = true;
                h.boneInfo = new[] { new CmpHair.BoneInfo(), new CmpHair.BoneInfo() };
                foreach (var b in h.boneInfo) { b.posMin = new Vector3(-0.1f, -0.1f, -0.1f); b.posMax = new Vector3(0.1f, 0.1f, 0.1f); b.rotMin = new Vector3(-30f, -30f, -30f); b.rotMax = new Vector3(30f, 30f, 30f); }
                h.boneInfo[1].basePos = new Vector3(0f, -0.05f, 0.02f);
                h.boneInfo[1].baseRot = new Vector3(10f, 0f, 0f);
                return go;
            }
            var main = Rend(go, "o_" + r.MainObj, Mat("Stand-in/Item", r.MainObj));
            if (r.Cat >= 351)
            {
                var a = go.AddComponent<CmpAccessory>();
                a.useColor01 = a.useColor02 = a.useColor03 = a.useGloss01 = a.useGloss02 = a.useGloss03 = a.useMetallic01 = true;
                a.defColor01 = Col(r, 0); a.defColor02 = Col(r, 1); a.defColor03 = Col(r, 2); a.defColor04 = Col(r, 3);
                a.defMetallicPower01 = r.Cat == 353 ? 0.8f : 0f;
                a.rendNormal = new Renderer[] { main };
                if (r.Cat == 353) a.rendAlpha = new Renderer[] { Rend(go, "o_lens_" + r.MainObj, Mat("Stand-in/Alpha", r.MainObj + "_alpha")) };
                return go;
            }
            var c = go.AddComponent<CmpClothes>();
            c.defMainColor01 = Col(r, 0); c.defMainColor02 = Col(r, 1); c.defMainColor03 = Col(r, 2);
            c.defPatternColor01 = c.defPatternColor02 = c.defPatternColor03 = Color.white;
            c.defGloss01 = 0.5f; c.defGloss02 = 0.4f; c.defGloss03 = 0.3f;
            c.defLayout01 = c.defLayout02 = c.defLayout03 = new Vector4(10.5f, 10.5f, 0f, 0f);
            c.rendNormal01 = new Renderer[] { main };
            return go;
        }
    }
}
