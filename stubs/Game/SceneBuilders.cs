// Stand-in for the game's scene loading: builds the maker (CharaCustom) and the studio scenes as the game sets them up, and the maker's clothes colour swatch click.
using System;
using System.Collections.Generic;
using AIChara;
using CharaCustom;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GameStandIn
{
    /// <summary>
    /// Builds the maker and studio scenes from plain GameObjects. LoadMaker first sets up the map
    /// board, the CustomBase root with its control, background board, camera and light, then the
    /// 1920x1080 UI, the panels and the picker, which starts closed. Only after that does it create
    /// the character and start pose 1, so every panel already exists when the character is
    /// assigned. LoadStudio registers each created character under its index and under a tree node.
    /// OpenPicker and ClosePicker look up the one swatch row or colour control in the scene, so
    /// LoadMaker must run first.
    /// </summary>
    public static class Scenes
    {
        static readonly Vector2 Top0 = new Vector2(0f, 1f), Top1 = new Vector2(1f, 1f);

        static GameObject Go(string name, Transform parent, params Type[] comps)
        {
            var go = new GameObject(name, comps);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        static GameObject Ui(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, params Type[] comps)
        {
            var go = Go(name, parent, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = oMin; rt.offsetMax = oMax;
            foreach (var t in comps) go.AddComponent(t);
            return go;
        }

        static Renderer Board(string name, Transform parent, string shader, Color col)
        {
            var r = Go(name, parent, typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            var m = new Material(Shader.Find(shader).Declare("_Color", "_Color2", "_MainTex")) { name = name };
            m.SetColor("_Color", col); m.SetColor("_Color2", col);
            m.SetTexture("_MainTex", new Texture2D(8, 8) { name = name + "_tex" });
            r.sharedMaterial = m;
            return r;
        }

        static Camera MainCamera(Transform parent)
        {
            var go = Go("Camera", parent, typeof(Camera));
            go.tag = "MainCamera";
            var cam = go.GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Manager.Config.GraphicData.BackColor;
            return cam;
        }

        /// <summary>Enters the character maker with one character of <paramref name="sex"/>.</summary>
        public static ChaControl LoadMaker(byte sex = 1)
        {
            SceneManager.LoadScene("CharaCustom");
            var bg = Manager.Config.GraphicData.BackColor;

            var map = Go("Map", null, typeof(Manager.BaseMap));
            Board("p_ai_mi_createBG00_00", map.transform, "Custom/MapBG", bg);
            foreach (var n in new[] { "o_ai_mi_createBG00_efect", "e_ai_ef_BGdust00_white", "e_ai_ef_BGdust00_blue", "e_ai_ef_BGdust00_fog" }) Go(n, map.transform);
            map.GetComponent<Manager.BaseMap>().envLightObjects.Add(Go("EnvLight", map.transform, typeof(Light)));

            var root = Go("CharaCustom", null);
            var cb = root.AddComponent<CustomBase>();
            var ctrl = Go("CustomControl", root.transform, typeof(CustomControl)).GetComponent<CustomControl>();
            ctrl.SetBoard(Board("BackGround", root.transform, "Custom/MakerBG", bg));
            var cam = MainCamera(root.transform);
            var cc = cam.gameObject.AddComponent<CameraControl_Ver2>();
            cc.TargetPos = new Vector3(0f, 0.9f, 0f);
            cc.CameraAngle = new Vector3(0f, 180f, 0f);
            cc.CameraFov = 23f;
            var light = Go("Directional Light", cam.transform, typeof(Light)).GetComponent<Light>();
            light.transform.localRotation = Quaternion.Euler(10f, 10f, 0f);
            cb.customCtrl = ctrl;
            cb.lightCustom = light;

            var ui = Ui("CustomUI", root.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(1920f, 1080f));
            BuildPanels(ui.transform, sex);
            BuildColorPanel(ui.transform);

            var cha = Characters.Create(sex, sex == 0 ? "Maker Male" : "Maker Female");
            cb.chaCtrl = cha;
            cb.ChangeAnimationNo(1);
            return cha;
        }

        static void BuildPanels(Transform ui, byte sex)
        {
            var clothes = Go("CvsClothes", ui, typeof(CvsC_Clothes)).GetComponent<CvsC_Clothes>();
            clothes.category = (ChaListDefine.CategoryNo)(sex == 0 ? 140 : 240);
            Go("imgColor", Go("ClothesColor", clothes.transform, typeof(CustomClothesColorSet)).transform, typeof(CustomColorSet));
            Go("CvsHair", ui, typeof(CvsH_Hair)).GetComponent<CvsH_Hair>().category = (ChaListDefine.CategoryNo)300;
            Go("CvsAccessory", ui, typeof(CvsA_Slot));
        }

        /// <summary>The picker panel: menuPicker (palette toggles 4-9), menuSlider with SliderAll (rows of label, slider, number box) and the HSV/RGB mode row; closed at first.</summary>
        static void BuildColorPanel(Transform ui)
        {
            var panel = Ui("ColorPanel", ui, new Vector2(0.7f, 0.2f), new Vector2(0.9f, 0.8f), Vector2.zero, Vector2.zero);
            var picker = Ui("menuPicker", panel.transform, new Vector2(0f, 0.5f), Top1, Vector2.zero, Vector2.zero, typeof(ToggleGroup));
            for (int i = 0; i < 10; i++)
            {
                float x = i < 4 ? 10f + 80f * i : 10f + 50f * (i - 4);
                Ui(i < 4 ? "imgPicker0" + i : "tglSample0" + (i - 3), picker.transform, Top0, Top0, new Vector2(x, i < 4 ? -200f : -260f), new Vector2(x + (i < 4 ? 70f : 40f), i < 4 ? -10f : -220f), i < 4 ? new Type[0] : new[] { typeof(Toggle) });
            }
            var menu = Ui("menuSlider", panel.transform, Vector2.zero, new Vector2(1f, 0.5f), Vector2.zero, Vector2.zero);
            var all = Ui("SliderAll", menu.transform, Top0, Top1, new Vector2(0f, -140f), new Vector2(0f, -20f));
            var boxes = new InputField[3];
            for (int i = 0; i < 4; i++)
            {
                var row = Ui("Slider0" + (i + 1), all.transform, Top0, Top1, new Vector2(0f, -30f * (i + 1)), new Vector2(0f, -30f * i));
                var label = Ui("textColorItem", row.transform, Vector2.zero, new Vector2(0f, 1f), new Vector2(5f, 0f), new Vector2(60f, 0f), typeof(Text));
                label.GetComponent<Text>().text = i < 3 ? new[] { "色相", "彩度", "明度" }[i] : "透明度";
                Ui("Slider", row.transform, Vector2.zero, Vector2.one, new Vector2(65f, 0f), new Vector2(-70f, 0f));
                var box = Ui("InputField", row.transform, new Vector2(1f, 0f), Vector2.one, new Vector2(-65f, 2f), new Vector2(-5f, -2f), typeof(InputField));
                if (i < 3) boxes[i] = box.GetComponent<InputField>();
            }
            var mode = Ui("ColorMode", menu.transform, Top0, Top1, new Vector2(0f, -190f), new Vector2(0f, -160f));
            Ui("textMode", mode.transform, Vector2.zero, new Vector2(0.4f, 1f), Vector2.zero, Vector2.zero);
            var tgls = Ui("tglMode", mode.transform, new Vector2(0.4f, 0f), Vector2.one, Vector2.zero, Vector2.zero, typeof(ToggleGroup));
            var hsv = Ui("tglHSV", tgls.transform, Vector2.zero, new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero, typeof(Toggle)).GetComponent<Toggle>();
            var rgb = Ui("tglRGB", tgls.transform, new Vector2(0.5f, 0f), Vector2.one, Vector2.zero, Vector2.zero, typeof(Toggle)).GetComponent<Toggle>();
            hsv.isOn = true;
            hsv.group = rgb.group = tgls.GetComponent<ToggleGroup>();
            panel.AddComponent<CustomColorCtrl>().Bind(boxes, hsv);
            panel.SetActive(false);
        }

        /// <summary>Enters the studio with <paramref name="count"/> female characters loaded into the scene.</summary>
        public static List<ChaControl> LoadStudio(int count = 2)
        {
            SceneManager.LoadScene("Studio");
            var root = Go("StudioScene", null);
            var st = root.AddComponent<Studio.Studio>();
            st.treeNodeCtrl = Go("TreeNodeCtrl", root.transform, typeof(Studio.TreeNodeCtrl)).GetComponent<Studio.TreeNodeCtrl>();
            Go("Directional Light", MainCamera(root.transform).transform, typeof(Light));
            var list = new List<ChaControl>();
            for (int i = 0; i < count; i++)
            {
                var cha = Characters.Create(1, "Studio Chara " + (i + 1));
                var oci = new Studio.OCIChar { charInfo = cha };
                st.dicObjectCtrl[i] = oci;
                st.dicInfo[Go("Node " + i, st.treeNodeCtrl.transform, typeof(Studio.TreeNodeObject)).GetComponent<Studio.TreeNodeObject>()] = oci;
                list.Add(cha);
            }
            return list;
        }

        /// <summary>A click on a clothes colour swatch in the maker: the row is set to part <paramref name="slot"/>, colour <paramref name="ci"/>, and the picker opens on it.</summary>
        public static void OpenPicker(int slot, int ci)
        {
            var set = UnityEngine.Object.FindObjectOfType<CustomClothesColorSet>();
            set.Initialize(slot, ci);
            set.OnClickColor();
        }

        public static void ClosePicker() => UnityEngine.Object.FindObjectOfType<CustomColorCtrl>().Close();
    }
}
