// Stand-in for the game's maker colour picker (namespace CharaCustom): CustomColorCtrl (the panel), CustomColorSet (a swatch), CustomClothesColorSet (a clothes colour row).
using System;
using System.Runtime.CompilerServices;
using AIChara;
using UnityEngine;
using UnityEngine.UI;

namespace CharaCustom
{
    public class CustomColorSet : MonoBehaviour
    {
        internal Color color = Color.white;
    }

    /// <summary>The picker panel: shows a colour in its number boxes (HSV or RGB as its mode toggle says) and reports picks to the opener's callback.</summary>
    public class CustomColorCtrl : MonoBehaviour
    {
        Action<Color> actUpdateColor;
        Color color;
        InputField[] boxes;
        Toggle tglHsv;

        internal void Bind(InputField[] numberBoxes, Toggle hsv)
        {
            boxes = numberBoxes;
            tglHsv = hsv;
            hsv.onValueChanged.AddListener(_ => ShowValues());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(CustomColorSet ccSet, Color color, Action<Color> _actUpdateColor, bool _useAlpha)
        {
            this.color = color;
            actUpdateColor = _actUpdateColor;
            gameObject.SetActive(true);
            ShowValues();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            actUpdateColor = null;
            gameObject.SetActive(false);
        }

        void ShowValues()
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            float[] vals = tglHsv.isOn ? new[] { h * 360f, s * 100f, v * 100f } : new[] { color.r * 255f, color.g * 255f, color.b * 255f };
            for (int i = 0; i < 3; i++) boxes[i].text = Mathf.RoundToInt(vals[i]).ToString();
        }
    }

    /// <summary>One colour row of the clothes panel: part <see cref="parts"/>, colour <see cref="idx"/>; its swatch opens the picker.</summary>
    public class CustomClothesColorSet : MonoBehaviour
    {
        public int parts = -1;
        public int idx = -1;
        CustomColorSet csMainColor;

        static ChaControl Cha => Singleton<CustomBase>.Instance.chaCtrl;
        Color Current => Cha.nowCoordinate.clothes.parts[parts].colorInfo[idx].baseColor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(int _parts, int _idx)
        {
            parts = _parts;
            idx = _idx;
            if (csMainColor == null) csMainColor = GetComponentInChildren<CustomColorSet>(true);
            csMainColor.color = Current;
        }

        /// <summary>The swatch's click: open the picker on this row's colour.</summary>
        internal void OnClickColor()
        {
            FindObjectOfType<CustomColorCtrl>(true).Setup(csMainColor, Current, UpdateColor, true);
        }

        void UpdateColor(Color c)
        {
            Cha.nowCoordinate.clothes.parts[parts].colorInfo[idx].baseColor = c;
            Cha.ChangeCustomClothes(parts, true, false, false, false);
            csMainColor.color = c;
        }
    }
}
