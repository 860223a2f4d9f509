/*
 * Tests the colour-panel additions that the plug-in builds into the game's colour picker. The
 * picker command builds the extra rows and close removes them. The info strip shows hex values for
 * the texture average and the picked colour, the mode toggles rename the sliders, and a config
 * entry hides the extra controls. Scene objects are looked up by name on the frame thread. The
 * strip updates over later frames, so its text is polled rather than read once. Every test closes
 * the picker at the end, because the panel is shared through the class fixture.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class ColorPanelTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        public ColorPanelTests(HostFixture h) { _h = h; }

        /// <summary>
        /// Returns null when no object of that name is active, since GameObject.Find skips inactive
        /// objects.
        /// </summary>
        T Find<T>(string path) where T : Component
        {
            T c = null;
            _h.OnMain(() => { var go = GameObject.Find(path); c = go != null ? go.GetComponent<T>() : null; });
            return c;
        }

        /// <summary>
        /// Active relies on the same rule, so a hidden control counts as absent.
        /// </summary>
        bool Active(string path) { bool a = false; _h.OnMain(() => a = GameObject.Find(path) != null); return a; }

        /// <summary>
        /// Polls up to 40 × 50 ms and returns the last text read, so a timeout shows the actual
        /// value in the failed assert.
        /// </summary>
        string WaitText(string cell, string want)
        {
            string t = null;
            for (int i = 0; i < 40 && t != want; i++) { Thread.Sleep(50); _h.OnMain(() => t = GameObject.Find("CPP_信息带/" + cell)?.GetComponent<Text>().text); }
            return t;
        }

        /// <summary>
        /// Each channel is scaled to 0-255 and rounded, for example 0.5 × 255 = 127.5, which rounds
        /// to 128 ("80").
        /// </summary>
        static string Hex(Color c) => "#" + ((int)Math.Round(c.r * 255)).ToString("X2") + ((int)Math.Round(c.g * 255)).ToString("X2") + ((int)Math.Round(c.b * 255)).ToString("X2");

        [Fact]
        public void PickerLineBuildsTheRowsAndCloseRemovesThem()
        {
            // The log length is noted so only lines written by this test are searched.
            int mark = HostFixture.Log.Length;
            // Opening twice with different arguments checks that the panel is rebuilt each time
            // while the base changes are not applied twice.
            Assert.Equal("picker open", _h.Host.Command("picker 0 0"));
            Assert.Equal("picker open", _h.Host.Command("picker 0 1"));
            // Only log text written after the mark.
            string log = HostFixture.Log.Substring(mark);
            Assert.Contains("[CPP] 扩展行已重建于 CharaCustom/CustomUI/ColorPanel/menuSlider", log);
            // All three added objects exist while the picker is open.
            Assert.True(Active("CPP_信息带") && Active("CPP_贴图颜色") && Active("CPP_Updater"));
            // the base modifications are made once per panel: the palette toggles moved 260 left, the sliders widened 20
            Assert.Equal(10f - 260f, Find<RectTransform>("menuPicker/tglSample01").offsetMin.x);
            Assert.Equal(-20f, Find<RectTransform>("SliderAll/Slider01").offsetMin.x);
            // Closing must report picker closed.
            Assert.Equal("picker closed", _h.Host.Command("close"));
            // Close removes all three added objects.
            Assert.False(Active("CPP_信息带") || Active("CPP_贴图颜色") || Active("CPP_Updater"));

            // opened again after the mode row has moved, the label still takes that row's height, 2 off each edge
            float[] Y(string path) { var c = new Vector3[4]; _h.OnMain(() => GameObject.Find(path).GetComponent<RectTransform>().GetWorldCorners(c)); return new[] { c[0].y, c[1].y }; }
            // The first pass opens and closes the picker; the second opens it again and leaves it
            // open for the measurement.
            for (int k = 0; k < 2; k++)
            {
                // Counts the placement log entries so far; the wait below ends when a new one
                // appears.
                int placed = HostFixture.Log.Split("[CPP] 行坐标落定").Length;
                _h.Host.Command("picker 0 0");
                // Waits up to 40 × 50 ms for the new entry.
                for (int i = 0; i < 40 && HostFixture.Log.Split("[CPP] 行坐标落定").Length == placed; i++) Thread.Sleep(50);
                if (k == 0) _h.Host.Command("close");
            }
            // Bottom and top of each rect are taken from its world corners.
            float[] lab = Y("CPP_贴图颜色"), mode = Y("menuSlider/ColorMode");
            _h.Host.Command("close");
            // Label height is the mode row height minus 4, compared to three decimal places.
            Assert.Equal(mode[1] - mode[0] - 4f, lab[1] - lab[0], 3);
        }

        [Fact]
        public void StripShowsTextureAverageAndPickedColourAndTogglesRenameSliders()
        {
            // Clothes slot 1 of the first character; it is picker 1, 0 opened below.
            var part = _h.Host.Characters[0].nowCoordinate.clothes.parts[1];
            // Opened on the frame thread.
            _h.OnMain(() => GameStandIn.Scenes.OpenPicker(1, 0));
            try
            {
                // Average of the blank cloth texture, as the existing comment says.
                Assert.Equal("#CCCCCC", WaitText("hexTex", "#CCCCCC"));   // the average of the blank cloth texture
                Assert.Equal(Hex(part.colorInfo[0].baseColor), WaitText("hexHsv", Hex(part.colorInfo[0].baseColor)));

                // a pick goes through the picker's callback to the clothes and shows in the active mode's cell
                bool pushed = false;
                // PushPickedColor must report that the colour was taken.
                _h.OnMain(() => pushed = ColorPanelPlus.PushPickedColor(new Color(1f, 0.5f, 0f)));
                Assert.True(pushed);
                Assert.Equal("#FF8000", WaitText("hexHsv", "#FF8000"));
                // The cell of the inactive mode shows "#--".
                Assert.Equal("#--", WaitText("hexRgb", "#--"));
                // The pick reached the clothes part's first colour as well as the strip.
                Assert.Equal("#FF8000", Hex(part.colorInfo[0].baseColor));

                // Switching to RGB mode below moves the value to the other cell.
                var rgb = Find<Toggle>("tglMode/tglRGB");
                _h.OnMain(() => rgb.isOn = true);
                // The three slider labels are renamed for RGB mode.
                Assert.Equal("赤緑青", Find<Text>("Slider01/textColorItem").text + Find<Text>("Slider02/textColorItem").text + Find<Text>("Slider03/textColorItem").text);
                Assert.Equal("#FF8000", WaitText("hexRgb", "#FF8000"));
                Assert.Equal("#--", WaitText("hexHsv", "#--"));

                // 1.5 s after the last pick the number boxes are read (RGB mode: 0-255)
                Thread.Sleep(1600);
                // Number boxes 0, 128 and 255 give #0080FF.
                _h.OnMain(() => { var boxes = new[] { "Slider01/InputField", "Slider02/InputField", "Slider03/InputField" }; for (int i = 0; i < 3; i++) GameObject.Find(boxes[i]).GetComponent<InputField>().text = new[] { "0", "128", "255" }[i]; });
                // Read through the RGB cell.
                Assert.Equal("#0080FF", WaitText("hexRgb", "#0080FF"));

                // Switching to HSV renames the first slider again.
                var hsv = Find<Toggle>("tglMode/tglHSV");
                _h.OnMain(() => hsv.isOn = true);
                Assert.Equal("色相", Find<Text>("Slider01/textColorItem").text);
                // Turning HSV on turns RGB off.
                Assert.False(rgb.isOn);
            }
            finally { _h.Host.Command("close"); }
        }

        [Fact]
        public void ConfigSwitchHidesTheExtraControls()
        {
            _h.Host.Command("picker 0 0");
            // Binding the same section and key gives the entry the plug-in reads, so setting Value
            // switches the panel live; the finally block puts it back to true.
            var cfg = _h.Host.PluginObject.GetComponent<Plugin>().Config.Bind("ColorPanel", "Enabled", true);
            try
            {
                Assert.True(Active("menuPicker/tglSample01") && Active("Slider01/InputField") && Active("menuSlider/ColorMode"));
                // Turned off, the palette toggles, number boxes and mode row are hidden.
                _h.OnMain(() => cfg.Value = false);
                Assert.False(Active("menuPicker/tglSample01") || Active("menuPicker/tglSample06") || Active("Slider03/InputField") || Active("menuSlider/ColorMode"));
                // The game's own slider and picker image stay.
                Assert.True(Active("Slider01/Slider") && Active("menuPicker/imgPicker00"));
                _h.OnMain(() => cfg.Value = true);
                // Turned back on, the extra controls return.
                Assert.True(Active("menuPicker/tglSample06") && Active("Slider04/InputField") && Active("menuSlider/ColorMode"));
            }
            finally { _h.OnMain(() => cfg.Value = true); _h.Host.Command("close"); }
        }
    }
}
