/*
 * Checks what the plugin does when the maker scene opens, using fixtures whose config either turns
 * on automatic background and lighting or holds old settings due for migration. Tests read the log
 * through HostFixture.Log and query /bgprobe, which reports the colour and shader of each backdrop
 * board and the main camera's background. They poll, because the plugin applies these changes on
 * later frames. Settings are changed through the plugin's own Config on the frame thread. Finally
 * blocks put the values back, because every test in the class shares one host.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using CharaCustom;
using UnityEngine;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class AutoBgFixture : HostFixture
    {
        /// <summary>
        /// BgColor 200,100,50 is hex C86432, the colour the tests wait for; the migration flag is
        /// already true, so these options are not switched off the way ConfigMigrationTests expects
        /// for an old file.
        /// </summary>
        public AutoBgFixture() : base(false, "BgAuto = true\nBgColor = 200,100,50\nBgFollow = true\nDefaultsMigrated_v4512 = true\n[Lighting]\nLightAuto = true\nLightPower = 2\n") { }
    }

    public class InGameTests : IClassFixture<AutoBgFixture>
    {
        readonly AutoBgFixture _h;
        public InGameTests(AutoBgFixture h) { _h = h; }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart, and returns the last probe even when the colour
        /// never matched, so the caller's assertion shows the actual value.
        /// </summary>
        JsonElement WaitProbe(string board, string hex)
        {
            JsonElement p = default;
            for (int i = 0; i < 50; i++)
            {
                p = _h.GetJson("/bgprobe");
                if (p.GetProperty(board).GetProperty("_Color").GetString() == hex) break;
                Thread.Sleep(100);
            }
            return p;
        }

        void SetConfig<T>(string section, string key, T value)
        {
            var cfg = _h.Host.PluginObject.GetComponent<Plugin>().Config;
            // The new value is assigned on the frame thread, where the plugin reacts to setting
            // changes.
            _h.OnMain(() => cfg.Bind(section, key, value).Value = value);
        }

        [Fact]
        public void MakerOpensWithTheConfiguredLightAndBackground()
        {
            var p = WaitProbe("rendBG", "#C86432");
            Assert.Contains("[校光] 灯光固定: 颜色=255,255,255 强度=2", HostFixture.Log);
            Assert.Contains("[校光] 进捏人自动固定背景: 200,100,50", HostFixture.Log);
            Assert.Equal(2f, CustomBase.Instance.lightCustom.intensity);
            Assert.Equal("#C86432", p.GetProperty("mainCamBg").GetString());
            Assert.Equal("#C86432", p.GetProperty("mapBg").GetProperty("_Color").GetString());
            Assert.Equal("Unlit/Color", p.GetProperty("rendBG").GetProperty("shader").GetString());
        }

        [Fact]
        public void BgFlatOffRestoresBoardShadersAndBgFollowWritesNativeColourBack()
        {
            // Waits for the plugin's confirming log line, so a later reapply cannot overwrite the
            // colour this test sets next.
            for (int i = 0; i < 50 && !HostFixture.Log.Contains("自动背景二次确认已应用"); i++) Thread.Sleep(100);
            var ctrl = CustomBase.Instance.customCtrl;
            // BgFlat on: the game's own colour control is drawn flat on both boards and not followed
            _h.OnMain(() => ctrl.ChangeBGColor(new Color(0.2f, 0.2f, 0.2f)));
            Assert.Equal("#333333", _h.GetJson("/bgprobe").GetProperty("mapBg").GetProperty("_Color").GetString());
            Thread.Sleep(1300);
            // 1.3 s after the change the config still holds 200,100,50, so with BgFlat on the
            // change is not written back.
            Assert.Contains("BgColor = 200,100,50", File.ReadAllText(_h.ConfigFile));
            try
            {
                SetConfig("General", "BgFlat", false);
                var p = WaitProbe("rendBG", "#C86432");
                Assert.Equal("Custom/MakerBG", p.GetProperty("rendBG").GetProperty("shader").GetString());
                Assert.Equal("Custom/MapBG", p.GetProperty("mapBg").GetProperty("shader").GetString());

                // 0.2, 0.4 and 0.6 scale to 51, 102 and 153, which is #336699; with BgFlat off,
                // the follow now writes the colour into the config file.
                _h.OnMain(() => ctrl.ChangeBGColor(new Color(0.2f, 0.4f, 0.6f)));
                string cfg = "";
                for (int i = 0; i < 30 && !cfg.Contains("BgColor = 51,102,153"); i++) { Thread.Sleep(100); cfg = File.ReadAllText(_h.ConfigFile); }
                Assert.Contains("BgColor = 51,102,153", cfg);
                Assert.Equal("#336699", WaitProbe("rendBG", "#336699").GetProperty("rendBG").GetProperty("_Color").GetString());
            }
            finally
            {
                SetConfig("General", "BgFlat", true);
                SetConfig("General", "BgColor", "200,100,50");
                Thread.Sleep(2100);   // the follow's own reapply repeats after 2 s
                WaitProbe("rendBG", "#C86432");
            }
        }

        [Fact]
        public void BlinkGuardIsMountedAndSkipsDestroyedFaces()
        {
            // The log line shows that the guard was installed at startup.
            Assert.Contains("眨眼 zombie 守卫已挂载", HostFixture.Log);
            float live = 0f, dead = 0f;
            _h.OnMain(() =>
            {
                var a = new GameObject("fbsLive").AddComponent<FaceBlendShape>();
                var d = new GameObject("fbsDead").AddComponent<FaceBlendShape>();
                // d is destroyed before either OnLateUpdate runs, so the guarded call must leave
                // its eyesOpen at 0.5 while the live face's value changes.
                UnityEngine.Object.Destroy(d.gameObject);
                a.eyesOpen = d.eyesOpen = 0.5f;
                a.OnLateUpdate(); d.OnLateUpdate();
                live = a.eyesOpen; dead = d.eyesOpen;
                UnityEngine.Object.Destroy(a.gameObject);
            });
            Assert.NotEqual(0.5f, live);
            Assert.Equal(0.5f, dead);
        }
    }

    public class OldConfigFixture : HostFixture
    {
        /// <summary>
        /// An old-style config, with these options true and no migration flag, so the plugin should
        /// turn them off once and save the file.
        /// </summary>
        public OldConfigFixture() : base(false, "BgAuto = true\nBgFollow = true\n[Lighting]\nLightAuto = true\n") { }
    }

    public class ConfigMigrationTests : IClassFixture<OldConfigFixture>
    {
        readonly OldConfigFixture _h;
        public ConfigMigrationTests(OldConfigFixture h) { _h = h; }

        [Fact]
        public void OldTrueDefaultsAreTurnedOffOnceAndSaved()
        {
            string cfg = File.ReadAllText(_h.ConfigFile);
            foreach (var k in new[] { "BgAuto = false", "BgFollow = false", "LightAuto = false", "DefaultsMigrated_v4512 = true" }) Assert.Contains(k, cfg);
            Assert.Contains("v4.5.12 配置自愈", HostFixture.Log);
            // After a short wait the board still has the game's own MakerBG shader, because
            // automatic background is now off.
            Thread.Sleep(300);
            Assert.Equal("Custom/MakerBG", _h.GetJson("/bgprobe").GetProperty("rendBG").GetProperty("shader").GetString());
        }
    }
}
