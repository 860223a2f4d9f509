// Stand-in for UnityEngine.UI and UnityEngine.Events: UI parts that hold their values and raise their events; layout is not computed.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in calls.ToList()) c(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class UIBehaviour : MonoBehaviour { }
    public class Graphic : UIBehaviour { public virtual Color color { get; set; } = Color.white; }
    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public class Selectable : UIBehaviour { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        ToggleGroup grp;
        bool on;
        public ToggleGroup group
        {
            get => grp;
            set { grp?.toggles.Remove(this); grp = value; if (grp != null) { grp.toggles.Add(this); if (on) grp.NotifyToggleOn(this); } }
        }
        public bool isOn
        {
            get => on;
            set
            {
                // The group's allowSwitchOff is not modelled: setting the only on toggle to false
                // always switches it off. Unity would keep it on when switching off is not
                // allowed.
                if (on == value) return;
                on = value;
                if (value && grp != null) grp.NotifyToggleOn(this);
                onValueChanged.Invoke(value);
            }
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();
        public void NotifyToggleOn(Toggle toggle) { foreach (var t in toggles.ToList()) if (t != toggle) t.isOn = false; }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        string value = "";
        public string text
        {
            get => value;
            set { var v = value ?? ""; if (this.value == v) return; this.value = v; onValueChanged.Invoke(v); }
        }
    }

    public abstract class LayoutGroup : UIBehaviour { public TextAnchor childAlignment { get; set; } }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour { public bool ignoreLayout { get; set; } }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This does nothing, because no layout is computed in this stub. Positions and sizes stay
        /// at whatever was set directly.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    public class GUIStyle
    {
        public int fontSize { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; }
    }

    public class GUISkin : Object { public GUIStyle label { get; } = new GUIStyle(); }

    /// <summary>Nothing is drawn; the last label and texture calls are kept.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        internal static (Rect pos, string text, GUIStyle style) lastLabel;
        internal static (Rect pos, Texture tex, Color color) lastTexture;
        public static void Label(Rect position, string text, GUIStyle style) => lastLabel = (position, text, style);
        public static void DrawTexture(Rect position, Texture image) => lastTexture = (position, image, color);
    }
}
