// Stand-in for the game's AIChara character (ChaInfo, ChaControl, the Cmp* part components, ChaAccessoryDefine, CustomTextureCreate,
// FaceBlendShape) and the character factory GameStandIn.Characters: Change* write the file data and spawn the parts from the catalogue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AIChara;
using UnityEngine;

namespace AIChara
{
    public static class ChaAccessoryDefine
    {
        public static readonly string[] AccessoryParentName = { "N_Hair_top", "N_Head", "N_Earring_L", "N_Earring_R", "N_Glasses", "N_Face", "N_Neck", "N_Shoulder_L",
            "N_Shoulder_R", "N_Chest", "N_Waist", "N_Back", "N_Arm_L", "N_Arm_R", "N_Hand_L", "N_Hand_R", "N_Leg_L", "N_Leg_R", "N_Tummy" };
        /// <summary>The bone each anchor of AccessoryParentName hangs on.</summary>
        internal static readonly string[] ParentBone = { "cf_J_Head_s", "cf_J_Head_s", "cf_J_Head_s", "cf_J_Head_s", "cf_J_Head_s", "cf_J_Head_s", "cf_J_Neck_s", "cf_J_Shoulder02_s_L",
            "cf_J_Shoulder02_s_R", "cf_J_Spine03_s", "cf_J_Spine01_s", "cf_J_Spine03_s", "cf_J_ArmUp01_s_L", "cf_J_ArmUp01_s_R", "cf_J_Hand_s_L", "cf_J_Hand_s_R",
            "cf_J_LegUp01_s_L", "cf_J_LegUp01_s_R", "cf_J_Spine01_s" };
    }

    public class CmpClothes : MonoBehaviour
    {
        public Renderer[] rendNormal01 = new Renderer[0], rendNormal02 = new Renderer[0], rendNormal03 = new Renderer[0];
        public Color defMainColor01, defMainColor02, defMainColor03, defPatternColor01, defPatternColor02, defPatternColor03;
        public int defPtnIndex01, defPtnIndex02, defPtnIndex03;
        public float defGloss01, defGloss02, defGloss03, defMetallic01, defMetallic02, defMetallic03, defRotation01, defRotation02, defRotation03;
        public Vector4 defLayout01, defLayout02, defLayout03;
    }

    public class CmpAccessory : MonoBehaviour
    {
        public Renderer[] rendNormal = new Renderer[0], rendAlpha;
        public bool useColor01, useColor02, useColor03, useGloss01, useGloss02, useGloss03, useMetallic01, useMetallic02, useMetallic03, typeHair;
        public Color defColor01 = Color.white, defColor02 = Color.white, defColor03 = Color.white, defColor04 = Color.white;
        public float defGlossPower01 = 0.5f, defGlossPower02 = 0.5f, defGlossPower03 = 0.5f, defGlossPower04 = 0.5f;
        public float defMetallicPower01, defMetallicPower02, defMetallicPower03, defMetallicPower04;
    }

    public class CmpHair : MonoBehaviour
    {
        public class BoneInfo { public Vector3 basePos, baseRot, posMin, posMax, rotMin, rotMax; }
        public BoneInfo[] boneInfo = new BoneInfo[0];
        public Renderer[] rendHair = new Renderer[0], rendAccessory = new Renderer[0];
        public Color[] acsDefColor = new Color[0];
        public bool useMesh;
    }

    /// <summary>The texture builder of one clothes colour set; it keeps the part's main texture.</summary>
    public class CustomTextureCreate
    {
        Texture texMain;
        internal CustomTextureCreate(Texture main) { texMain = main; }
    }

    public class ChaInfo : MonoBehaviour
    {
        public byte sex { get; protected set; }
        public ChaFileControl chaFile { get; protected set; }
        public ChaFileParameter fileParam => chaFile.parameter;
        public ChaFileStatus fileStatus => chaFile.status;
        public ChaListControl lstCtrl => GameStandIn.Catalog.Lists;
        public ChaFileCoordinate nowCoordinate { get; protected set; }
        public bool loadEnd { get; protected set; }
        public GameObject objBodyBone { get; protected set; }
        public GameObject objHead { get; protected set; }
        public Animator animBody { get; protected set; }
        public GameObject[] objClothes = new GameObject[8], objAccessory = new GameObject[20], objHair = new GameObject[4];
        public CmpClothes[] cmpClothes = new CmpClothes[8];
        public CmpAccessory[] cmpAccessory = new CmpAccessory[20];
        public CmpHair[] cmpHair = new CmpHair[4];
        public CustomTextureCreate[,] ctCreateClothes = new CustomTextureCreate[8, 3];
    }

    public class ChaControl : ChaInfo
    {
        static readonly string[] clothesNames = { "ct_clothesTop", "ct_clothesBot", "ct_inner_t", "ct_inner_b", "ct_gloves", "ct_panst", "ct_socks", "ct_shoes" };
        static readonly string[] clothesBones = { "cf_J_Spine02_s", "cf_J_Hips", "cf_J_Spine03_s", "cf_J_Hips", "cf_J_Hand_s_L", "cf_J_Hips", "cf_J_LegLow01_s_L", "cf_J_LegLow03_s_L" };
        static readonly string[] hairNames = { "ct_hairB", "ct_hairF", "ct_hairS", "ct_hairO" };
        static readonly (string name, string parent, float x, float y)[] boneTab = {
            ("cf_J_Hips", "cf_J_Root", 0f, 0.95f), ("cf_J_Spine01_s", "cf_J_Hips", 0f, 0.1f), ("cf_J_Spine02_s", "cf_J_Spine01_s", 0f, 0.12f),
            ("cf_J_Spine03_s", "cf_J_Spine02_s", 0f, 0.13f), ("cf_J_Neck_s", "cf_J_Spine03_s", 0f, 0.15f), ("cf_J_Head_s", "cf_J_Neck_s", 0f, 0.1f),
            ("cf_J_Shoulder02_s_L", "cf_J_Spine03_s", 0.15f, 0.1f), ("cf_J_ArmUp01_s_L", "cf_J_Shoulder02_s_L", 0.08f, -0.02f), ("cf_J_Hand_s_L", "cf_J_ArmUp01_s_L", 0.45f, 0f),
            ("cf_J_LegUp01_s_L", "cf_J_Hips", 0.09f, -0.05f), ("cf_J_LegLow01_s_L", "cf_J_LegUp01_s_L", 0f, -0.42f), ("cf_J_LegLow03_s_L", "cf_J_LegLow01_s_L", 0f, -0.38f) };
        static Type moreAcs;
        readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        readonly int[] wornClothes = new int[8], wornHair = new int[4];
        readonly Dictionary<int, string> wornAcc = new Dictionary<int, string>();
        bool[] bodyFlags = new bool[4], faceFlags = new bool[7];
        int wornHead;
        GameObject objBody;

        Material BodyMat => objBody != null ? objBody.GetComponent<Renderer>().material : null;
        Material FaceMat => objHead != null ? objHead.GetComponentInChildren<Renderer>(true).material : null;

        internal static int ClothesCat(int sex, int kind) => sex == 1 ? 240 + kind : kind == 0 ? 140 : kind == 1 ? 141 : kind == 4 ? 144 : kind == 7 ? 147 : -1;

        internal void Setup(byte sex, string name)
        {
            this.sex = sex;
            chaFile = ChaFileControl.Preset(sex);
            chaFile.parameter.fullname = name;
            nowCoordinate = new ChaFileCoordinate();
            objBodyBone = new GameObject("p_cf_body_bone");
            objBodyBone.transform.SetParent(transform, false);
            bones["cf_J_Root"] = Node("cf_J_Root", objBodyBone.transform, Vector3.zero);
            foreach (var b in boneTab)
            {
                bones[b.name] = Node(b.name, bones[b.parent], new Vector3(b.x, b.y, 0f));
                if (!b.name.EndsWith("_L")) continue;
                string r = b.name.Substring(0, b.name.Length - 2) + "_R", p = b.parent.EndsWith("_L") ? b.parent.Substring(0, b.parent.Length - 2) + "_R" : b.parent;
                bones[r] = Node(r, bones[p], new Vector3(-b.x, b.y, 0f));
            }
            for (int i = 0; i < ChaAccessoryDefine.AccessoryParentName.Length; i++)
                bones[ChaAccessoryDefine.AccessoryParentName[i]] = Node(ChaAccessoryDefine.AccessoryParentName[i], bones[ChaAccessoryDefine.ParentBone[i]], Vector3.zero);
            objBody = SkinPart("o_body_a", transform, bones["cf_J_Spine01_s"]);
            Reload();
            loadEnd = true;
        }

        static Transform Node(string name, Transform parent, Vector3 pos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            return t;
        }

        static GameObject SkinPart(string name, Transform parent, Transform bone)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Stand-in/Skin")) { name = name };
            r.bones = new[] { bone };
            return go;
        }

        GameObject Spawn(GameStandIn.CatalogRow row, Transform parent, string name)
        {
            if (row == null || row.MainAB == null) return null;
            var go = CommonLib.LoadAsset<GameObject>(row.MainAB, row.MainObj, true, "");
            go.name = name;
            go.transform.SetParent(parent, false);
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.bones = new[] { parent };
            return go;
        }

        static IEnumerable<Material> Mats(params Renderer[][] sets) => sets.Where(s => s != null).SelectMany(s => s).Where(r => r != null).SelectMany(r => r.materials);

        static void P(Material m, string name, object v)
        {
            if (m == null) return;
            if (v is Color c) m.SetColor(name, c);
            else if (v is Vector4 q) m.SetVector(name, q);
            else m.SetFloat(name, Convert.ToSingle(v));
        }

        static string Suffix(int i) => i == 0 ? "" : (i + 1).ToString();

        // ---- clothes ----
        public void ChangeClothes(int kind, int id, bool forceChange = false)
        {
            nowCoordinate.clothes.parts[kind].id = id;
            if (forceChange || objClothes[kind] == null || wornClothes[kind] != id)
            {
                if (objClothes[kind] != null) Destroy(objClothes[kind]);
                var go = Spawn(GameStandIn.Catalog.Find(ClothesCat(sex, kind), id), bones[clothesBones[kind]], clothesNames[kind]);
                objClothes[kind] = go;
                cmpClothes[kind] = go != null ? go.GetComponent<CmpClothes>() : null;
                wornClothes[kind] = id;
                for (int i = 0; i < 3; i++) ctCreateClothes[kind, i] = go != null ? new CustomTextureCreate(cmpClothes[kind].rendNormal01[0].sharedMaterial.mainTexture) : null;
                if (go != null) go.SetActive(fileStatus.clothesState[kind] != 2);
            }
            ChangeCustomClothes(kind, true, true, true, true);
        }

        /// <summary>
        /// The four update flags are ignored in this stub, so every call rewrites all colour,
        /// gloss, metallic, pattern, layout, rotation and break values on the part's materials. In
        /// the game, these flags choose which of the colour and the three texture layers are
        /// rebuilt.
        /// </summary>
        public bool ChangeCustomClothes(int kind, bool updateColor, bool updateTex01, bool updateTex02, bool updateTex03)
        {
            var cmp = cmpClothes[kind];
            if (cmp == null) return false;
            var part = nowCoordinate.clothes.parts[kind];
            foreach (var m in Mats(cmp.rendNormal01, cmp.rendNormal02, cmp.rendNormal03))
            {
                for (int i = 0; i < part.colorInfo.Length; i++)
                {
                    var c = part.colorInfo[i];
                    string s = Suffix(i);
                    P(m, "_Color" + s, c.baseColor); P(m, "_Glossiness" + s, c.glossPower); P(m, "_Metallic" + s, c.metallicPower);
                    P(m, "_PatternColor" + s, c.patternColor); P(m, "_Pattern" + s, c.pattern); P(m, "_Layout" + s, c.layout); P(m, "_Rotation" + s, c.rotation);
                }
                P(m, "_BreakRate", part.breakRate);
            }
            return true;
        }

        public void ChangeBreakClothes(int kind) => ChangeCustomClothes(kind, false, false, false, false);

        public ChaFileClothes.PartsInfo.ColorInfo GetClothesDefaultSetting(int kind, int no)
        {
            var ci = new ChaFileClothes.PartsInfo.ColorInfo();
            var c = cmpClothes[kind];
            if (c == null) return ci;
            ci.baseColor = no == 0 ? c.defMainColor01 : no == 1 ? c.defMainColor02 : c.defMainColor03;
            ci.patternColor = no == 0 ? c.defPatternColor01 : no == 1 ? c.defPatternColor02 : c.defPatternColor03;
            ci.pattern = no == 0 ? c.defPtnIndex01 : no == 1 ? c.defPtnIndex02 : c.defPtnIndex03;
            ci.glossPower = no == 0 ? c.defGloss01 : no == 1 ? c.defGloss02 : c.defGloss03;
            ci.metallicPower = no == 0 ? c.defMetallic01 : no == 1 ? c.defMetallic02 : c.defMetallic03;
            ci.layout = no == 0 ? c.defLayout01 : no == 1 ? c.defLayout02 : c.defLayout03;
            ci.rotation = no == 0 ? c.defRotation01 : no == 1 ? c.defRotation02 : c.defRotation03;
            return ci;
        }

        public void SetClothesDefaultSetting(int kind)
        {
            var part = nowCoordinate.clothes.parts[kind];
            for (int i = 0; i < part.colorInfo.Length; i++) part.colorInfo[i] = GetClothesDefaultSetting(kind, i);
        }

        public void SetClothesState(int clothesKind, byte state, bool next = true)
        {
            fileStatus.clothesState[clothesKind] = state;
            if (objClothes[clothesKind] != null) objClothes[clothesKind].SetActive(state != 2);
        }

        // ---- accessories (slots 20 and up belong to the MoreAccessories plug-in's data when it is loaded) ----
        bool AcsSlot(int slot, out ChaFileAccessory.PartsInfo part, out IList objs, out IList cmps, out int i)
        {
            part = null; objs = cmps = null; i = slot;
            if (slot >= 0 && slot < 20) { part = nowCoordinate.accessory.parts[slot]; objs = objAccessory; cmps = cmpAccessory; return true; }
            if (moreAcs == null) moreAcs = HarmonyLib.AccessTools.TypeByName("MoreAccessoriesAIS.MoreAccessories");
            object self = moreAcs == null ? null : Member(moreAcs, null, "_self");
            if (slot < 20 || self == null) return false;
            object data = moreAcs.GetMethod("GetCharaData").Invoke(self, new object[] { this });
            var parts = data == null ? null : (IList)Member(data.GetType(), data, "parts");
            i = slot - 20;
            if (parts == null || i >= parts.Count) return false;
            part = (ChaFileAccessory.PartsInfo)parts[i];
            objs = (IList)Member(data.GetType(), data, "objAccessory");
            cmps = (IList)Member(data.GetType(), data, "cmpAccessory");
            return true;
        }

        static object Member(Type t, object o, string n)
        {
            const BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var fi = t.GetField(n, f);
            return fi != null ? fi.GetValue(o) : t.GetProperty(n, f)?.GetValue(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeAccessory(int slotNo, int type, int id, string parentKey, bool forceChange = false)
        {
            if (!AcsSlot(slotNo, out var part, out var objs, out var cmps, out int i)) return;
            var row = GameStandIn.Catalog.Find(type, id);
            if (string.IsNullOrEmpty(parentKey)) parentKey = row?.Parent ?? "";
            part.type = type; part.id = id; part.parentKey = parentKey;
            string key = type + "/" + id + "/" + parentKey;
            var old = (GameObject)objs[i];
            if (!forceChange && old != null && wornAcc.TryGetValue(slotNo, out var worn) && worn == key) { ChangeAccessoryColor(slotNo); return; }
            if (old != null) Destroy(old);
            var go = Spawn(row, bones.TryGetValue(parentKey, out var anchor) ? anchor : transform, "ca_slot" + slotNo.ToString("00"));
            objs[i] = go;
            cmps[i] = go != null ? go.GetComponent<CmpAccessory>() : null;
            wornAcc[slotNo] = key;
            ChangeAccessoryColor(slotNo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ChangeAccessoryColor(int slotNo)
        {
            if (!AcsSlot(slotNo, out var part, out _, out var cmps, out int i) || !(cmps[i] is CmpAccessory cmp) || cmp == null) return false;
            foreach (var m in Mats(cmp.rendNormal, cmp.rendAlpha))
                for (int k = 0; k < part.colorInfo.Length; k++)
                {
                    var c = part.colorInfo[k];
                    string s = Suffix(k);
                    P(m, "_Color" + s, c.color); P(m, "_Glossiness" + s, c.glossPower); P(m, "_Metallic" + s, c.metallicPower); P(m, "_Smoothness" + s, c.smoothnessPower);
                }
            return true;
        }

        public bool CheckPartsOfHead(int slotNo)
        {
            int i = Array.IndexOf(ChaAccessoryDefine.AccessoryParentName, nowCoordinate.accessory.parts[slotNo].parentKey);
            return i >= 0 && ChaAccessoryDefine.ParentBone[i] == "cf_J_Head_s";
        }

        // ---- hair ----
        public void ChangeHair(int kind, int id, bool forceChange = false)
        {
            chaFile.custom.hair.parts[kind].id = id;
            if (forceChange || objHair[kind] == null || wornHair[kind] != id)
            {
                if (objHair[kind] != null) Destroy(objHair[kind]);
                var go = Spawn(GameStandIn.Catalog.Find(300 + kind, id), bones["cf_J_Head_s"], hairNames[kind]);
                objHair[kind] = go;
                cmpHair[kind] = go != null ? go.GetComponent<CmpHair>() : null;
                wornHair[kind] = id;
            }
            ChangeSettingHairColor(kind, true, true, true);
        }

        /// <summary>
        /// In this stub, c00, c01 and c02 are ignored, so every call writes all hair colour, mesh
        /// and accessory colour values. In the game, these flags select which of the hair colours
        /// are applied.
        /// </summary>
        public void ChangeSettingHairColor(int parts, bool c00, bool c01, bool c02)
        {
            var cmp = cmpHair[parts];
            if (cmp == null) return;
            var h = chaFile.custom.hair.parts[parts];
            foreach (var m in Mats(cmp.rendHair))
            {
                P(m, "_Color", h.baseColor); P(m, "_TopColor", h.topColor); P(m, "_UnderColor", h.underColor); P(m, "_Specular", h.specular);
                P(m, "_Metallic", h.metallic); P(m, "_Smoothness", h.smoothness); P(m, "_MeshType", h.meshType); P(m, "_MeshColor", h.meshColor); P(m, "_MeshLayout", h.meshLayout);
            }
            foreach (var m in Mats(cmp.rendAccessory))
                for (int i = 0; i < 3 && i < h.acsColorInfo.Length; i++) P(m, "_Color" + Suffix(i), h.acsColorInfo[i].color);
        }

        public void ChangeSettingHairMetallic(int parts) => ChangeSettingHairColor(parts, false, false, false);
        public void ChangeSettingHairSmoothness(int parts) => ChangeSettingHairColor(parts, false, false, false);
        public void ChangeSettingHairMeshType(int parts) => ChangeSettingHairColor(parts, false, false, false);
        public void ChangeSettingHairMeshColor(int parts) => ChangeSettingHairColor(parts, false, false, false);
        public void ChangeSettingHairMeshLayout(int parts) => ChangeSettingHairColor(parts, false, false, false);
        public void ChangeSettingHairAcsColor(int parts) => ChangeSettingHairColor(parts, false, false, false);

        public void SetHairAcsDefaultColorParameterOnly(int parts)
        {
            var cmp = cmpHair[parts];
            if (cmp == null) return;
            var acs = chaFile.custom.hair.parts[parts].acsColorInfo;
            for (int i = 0; i < acs.Length && i < cmp.acsDefColor.Length; i++) acs[i].color = cmp.acsDefColor[i];
        }

        // ---- head, face and body ----
        public void ChangeHead(bool forceChange = false)
        {
            var face = chaFile.custom.face;
            if (forceChange || objHead == null || wornHead != face.headId)
            {
                if (objHead != null) Destroy(objHead);
                objHead = new GameObject("ct_head");
                objHead.transform.SetParent(bones["cf_J_Head_s"], false);
                objHead.AddComponent<FaceBlendShape>();
                SkinPart("o_head", objHead.transform, bones["cf_J_Head_s"]);
                P(FaceMat, "_HeadId", face.headId);
                wornHead = face.headId;
            }
            AddUpdateCMFaceColorFlags(true, true, true, true, true, true, true);
            CreateFaceTexture();
            ChangeFaceDetailKind(); ChangeBeardKind(); ChangeEyebrowKind(); ChangeEyelashesKind(); ChangeEyesKind(0); ChangeEyesKind(1);
        }

        public void AddUpdateCMFaceColorFlags(bool inpBase, bool inpSub, bool inpPaint01, bool inpPaint02, bool inpCheek, bool inpLip, bool inpMole)
        {
            var f = new[] { inpBase, inpSub, inpPaint01, inpPaint02, inpCheek, inpLip, inpMole };
            for (int i = 0; i < f.Length; i++) faceFlags[i] |= f[i];
        }

        public void AddUpdateCMBodyColorFlags(bool inpBase, bool inpSub, bool inpPaint01, bool inpPaint02)
        {
            var f = new[] { inpBase, inpSub, inpPaint01, inpPaint02 };
            for (int i = 0; i < f.Length; i++) bodyFlags[i] |= f[i];
        }

        /// <summary>Rebuilds the face's material from the file: the colour layers flagged since the last build, and the item ids.</summary>
        public bool CreateFaceTexture()
        {
            var m = FaceMat;
            if (m == null) return false;
            var f = chaFile.custom.face;
            var b = chaFile.custom.body;
            if (faceFlags[0]) { P(m, "_Color", b.skinColor); P(m, "_Glossiness", b.skinGlossPower); P(m, "_Metallic", b.skinMetallicPower); }
            if (faceFlags[1]) P(m, "_EyeshadowColor", f.makeup.eyeshadowColor);
            for (int i = 0; i < 2; i++) if (faceFlags[2 + i]) P(m, "_PaintColor" + (i + 1), f.makeup.paintInfo[i].color);
            if (faceFlags[4]) P(m, "_CheekColor", f.makeup.cheekColor);
            if (faceFlags[5]) P(m, "_LipColor", f.makeup.lipColor);
            if (faceFlags[6]) P(m, "_MoleColor", f.moleColor);
            faceFlags = new bool[7];
            P(m, "_SkinId", f.skinId); P(m, "_EyeshadowId", f.makeup.eyeshadowId); P(m, "_CheekId", f.makeup.cheekId); P(m, "_LipId", f.makeup.lipId);
            P(m, "_MoleId", f.moleId); P(m, "_Paint1Id", f.makeup.paintInfo[0].id); P(m, "_Paint2Id", f.makeup.paintInfo[1].id);
            return true;
        }

        /// <summary>Rebuilds the body's material from the file: the colour layers flagged since the last build, and the item ids.</summary>
        public bool CreateBodyTexture()
        {
            var m = BodyMat;
            var b = chaFile.custom.body;
            if (bodyFlags[0]) { P(m, "_Color", b.skinColor); P(m, "_Glossiness", b.skinGlossPower); P(m, "_Metallic", b.skinMetallicPower); }
            if (bodyFlags[1]) P(m, "_SunburnColor", b.sunburnColor);
            for (int i = 0; i < 2; i++) if (bodyFlags[2 + i]) P(m, "_PaintColor" + (i + 1), b.paintInfo[i].color);
            bodyFlags = new bool[4];
            P(m, "_SkinId", b.skinId); P(m, "_DetailId", b.detailId); P(m, "_SunburnId", b.sunburnId);
            P(m, "_Paint1Id", b.paintInfo[0].id); P(m, "_Paint2Id", b.paintInfo[1].id);
            return true;
        }

        public void ChangeFaceDetailKind() => P(FaceMat, "_DetailId", chaFile.custom.face.detailId);
        public void ChangeBeardKind() => P(FaceMat, "_BeardId", chaFile.custom.face.beardId);
        public void ChangeEyebrowKind() => P(FaceMat, "_EyebrowId", chaFile.custom.face.eyebrowId);
        public void ChangeEyelashesKind() => P(FaceMat, "_EyelashesId", chaFile.custom.face.eyelashesId);
        public void ChangeEyesKind(int _eyeObjNo)
        {
            var f = chaFile.custom.face;
            P(FaceMat, "_PupilId" + (_eyeObjNo + 1), f.pupil[_eyeObjNo].pupilId); P(FaceMat, "_BlackId" + (_eyeObjNo + 1), f.pupil[_eyeObjNo].blackId); P(FaceMat, "_HlId", f.hlId);
        }
        public void ChangeNipKind() => P(BodyMat, "_NipId", chaFile.custom.body.nipId);
        public void ChangeNipColor() => P(BodyMat, "_NipColor", chaFile.custom.body.nipColor);
        public void ChangeNipGloss() => P(BodyMat, "_NipGloss", chaFile.custom.body.nipGlossPower);
        public void ChangeUnderHairKind() => P(BodyMat, "_UnderhairId", chaFile.custom.body.underhairId);

        // ---- state ----
        public float wetRate { get => fileStatus.wetRate; set { fileStatus.wetRate = Mathf.Clamp01(value); P(BodyMat, "_WetRate", fileStatus.wetRate); } }
        public float skinGlossRate { get => fileStatus.skinGlossRate; set { fileStatus.skinGlossRate = Mathf.Clamp01(value); P(BodyMat, "_SkinGlossRate", fileStatus.skinGlossRate); } }
        public void ChangeHohoAkaRate(float value) { fileStatus.hohoAkaRate = Mathf.Clamp01(value); P(FaceMat, "_HohoAka", fileStatus.hohoAkaRate); }
        public void ChangeNipRate(float rate) { fileStatus.nipStandRate = Mathf.Clamp01(rate); P(BodyMat, "_NipStand", fileStatus.nipStandRate); }
        public void ChangeTearsRate(float value) { fileStatus.tearsRate = Mathf.Clamp01(value); P(FaceMat, "_Tears", fileStatus.tearsRate); }

        // ---- animation ----
        public RuntimeAnimatorController LoadAnimation(string assetBundleName, string assetName, string manifestName = "")
        {
            if (animBody == null) animBody = objBodyBone.AddComponent<Animator>();
            animBody.runtimeAnimatorController = new RuntimeAnimatorController { name = assetName };
            return animBody.runtimeAnimatorController;
        }

        public bool AnimPlay(string stateName)
        {
            if (animBody == null) return false;
            animBody.Play(stateName);
            return true;
        }

        // ---- whole character ----
        public bool AssignCoordinate()
        {
            chaFile.coordinate.clothes = CardIO.Clone(nowCoordinate.clothes);
            chaFile.coordinate.accessory = CardIO.Clone(nowCoordinate.accessory);
            return true;
        }

        public void UpdateForce()
        {
            for (int k = 0; k < 8; k++) ChangeCustomClothes(k, true, false, false, false);
            for (int s = 0; s < 20; s++) ChangeAccessoryColor(s);
            for (int p = 0; p < 4; p++) ChangeSettingHairColor(p, true, true, true);
        }

        /// <summary>Rebuilds the character from its file: body, head, hair, then the file's coordinate (clothes, accessories).</summary>
        IEnumerable<Action> ReloadSteps(bool noChangeClothes, bool noChangeHead, bool noChangeHair, bool noChangeBody, bool forceChange)
        {
            if (!noChangeBody) yield return () => { AddUpdateCMBodyColorFlags(true, true, true, true); CreateBodyTexture(); ChangeNipKind(); ChangeNipColor(); ChangeNipGloss(); ChangeUnderHairKind(); };
            if (!noChangeHead) yield return () => ChangeHead(forceChange);
            if (!noChangeHair) yield return () => { for (int p = 0; p < 4; p++) ChangeHair(p, chaFile.custom.hair.parts[p].id, forceChange); };
            if (noChangeClothes) yield break;
            yield return () =>
            {
                nowCoordinate.clothes = CardIO.Clone(chaFile.coordinate.clothes);
                for (int k = 0; k < 8; k++) ChangeClothes(k, nowCoordinate.clothes.parts[k].id, forceChange);
            };
            yield return () =>
            {
                nowCoordinate.accessory = CardIO.Clone(chaFile.coordinate.accessory);
                for (int s = 0; s < 20; s++) { var a = nowCoordinate.accessory.parts[s]; ChangeAccessory(s, a.type, a.id, a.parentKey, forceChange); }
            };
        }

        public bool Reload(bool noChangeClothes = false, bool noChangeHead = false, bool noChangeHair = false, bool noChangeBody = false, bool forceChange = true)
        {
            foreach (var step in ReloadSteps(noChangeClothes, noChangeHead, noChangeHair, noChangeBody, forceChange)) step();
            return true;
        }

        /// <summary>Reload spread over frames; loadEnd is false until it is done.</summary>
        public IEnumerator ReloadAsync(bool noChangeClothes = false, bool noChangeHead = false, bool noChangeHair = false, bool noChangeBody = false, bool forceChange = true, bool asyncFlags = true)
        {
            loadEnd = false;
            try
            {
                foreach (var step in ReloadSteps(noChangeClothes, noChangeHead, noChangeHair, noChangeBody, forceChange))
                {
                    yield return null;
                    step();
                }
                yield return null;
            }
            finally { loadEnd = true; }
        }
    }
}

/// <summary>The face's blend shapes; blinks over time.</summary>
public class FaceBlendShape : MonoBehaviour
{
    public float eyesOpen = 1f;
    float clock;

    void LateUpdate() => OnLateUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateUpdate()
    {
        clock = (clock + Time.deltaTime) % 4f;
        eyesOpen = clock < 0.16f ? Mathf.Abs(clock - 0.08f) / 0.08f : 1f;
    }
}

namespace GameStandIn
{
    /// <summary>Builds characters as the game loads them into a scene.</summary>
    public static class Characters
    {
        static int count;

        /// <summary>A character: body with its bone tree and accessory anchors, head with its face, the default file of its sex with <paramref name="name"/>, wearing the default outfit.</summary>
        public static ChaControl Create(byte sex, string name)
        {
            var cha = new GameObject((sex == 1 ? "chaF_" : "chaM_") + (++count).ToString("000")).AddComponent<ChaControl>();
            cha.Setup(sex, name);
            return cha;
        }
    }
}
