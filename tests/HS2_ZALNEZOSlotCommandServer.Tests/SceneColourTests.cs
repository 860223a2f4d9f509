/*
 * Drives the scene-level endpoints and checks both the JSON replies and the Unity state read on
 * the main thread through OnMain. The endpoints are /scenecolor, /bgdust, /bgprobe, /setskincolor,
 * /camset, /setclothcolor, /stats and /ready. Many replies carry an "applied" string that lists
 * the keys which took effect, in a fixed order, and the tests match it exactly. Light, camera,
 * config and clothing state live on in the shared fixture, so tests that turn a switch on turn it
 * off again at the end.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using AIChara;
using CharaCustom;
using UnityEngine;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class SceneColourTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        public SceneColourTests(HostFixture h) { _h = h; }

        ChaControl Cha => _h.Host.Characters[0];

        [Fact]
        public void SceneColorSetsBackgroundAndLightAndBgProbeShowsThem()
        {
            // Colours are given as 0 to 255 components, power is the light intensity and rotx is a
            // degree angle.
            var r = _h.GetJson("/scenecolor?bg=10,20,30&light=255,200,200&power=2&rotx=10");
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            // The applied text lists light, rotation, power and bg in that order. roty is filled
            // in with its current value because the query did not give it.
            Assert.Matches("^light=255,200,200,rotx=10&roty=[0-9.]+,power=2,bg=10,20,30$", r.GetProperty("applied").GetString());
            var p = _h.GetJson("/bgprobe");
            // 10, 20 and 30 are 0A, 14 and 1E in hex. The main camera, the first listed camera and
            // both background boards all show that colour, and the boards use Unlit/Color.
            Assert.Equal("#0A141E", p.GetProperty("mainCamBg").GetString());
            Assert.Equal("#0A141E", p.GetProperty("cameras")[0].GetProperty("bgColor").GetString());
            foreach (var board in new[] { "rendBG", "mapBg" })
            {
                Assert.Equal("Unlit/Color", p.GetProperty(board).GetProperty("shader").GetString());
                Assert.Equal("#0A141E", p.GetProperty(board).GetProperty("_Color").GetString());
            }
            Light l = null; bool dust = true;
            _h.OnMain(() => { l = CustomBase.Instance.lightCustom; dust = GameObject.Find("e_ai_ef_BGdust00_white") != null; });
            Assert.Equal(new Color(1f, 200f / 255f, 200f / 255f, 1f), l.color);
            Assert.Equal(2f, l.intensity);
            Assert.Equal(10f, l.transform.localEulerAngles.x, 3);
            Assert.Equal(10f, l.transform.localEulerAngles.y, 3);   // roty not given: the yaw stays
            Assert.False(dust);   // BgDust=false: the dust goes with every background change

            // power is clamped to 0-4; ambient switches the map's environment lights; no known key is an error
            _h.GetJson("/scenecolor?power=9");
            // l is the same Light object read earlier, so it shows the new intensity without being
            // fetched again.
            Assert.Equal(4f, l.intensity);
            Assert.Equal("ambient=0", _h.GetJson("/scenecolor?ambient=0").GetProperty("applied").GetString());
            bool env = true;
            _h.OnMain(() => env = GameObject.Find("EnvLight") != null);
            Assert.False(env);
            // ambient=0 also clears the game's AmbientLight graphics setting, not only the
            // EnvLight object.
            Assert.False(Manager.Config.GraphicData.AmbientLight);
            _h.GetJson("/scenecolor?ambient=1");
            _h.OnMain(() => env = GameObject.Find("EnvLight") != null);
            Assert.True(env);
            r = _h.GetJson("/scenecolor?zzz=1");
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Contains("无有效参数", r.GetProperty("error").GetString());
        }

        [Fact]
        public void BgDustWritesTheConfigAndRejectsOtherValues()
        {
            // Only on=1 and on=0 are accepted; any other value, or no value, answers 400.
            Assert.Equal(200, _h.Get("/bgdust?on=1").Status);
            Assert.Contains("BgDust = true", File.ReadAllText(_h.ConfigFile));
            Assert.Equal(200, _h.Get("/bgdust?on=0").Status);
            Assert.Contains("BgDust = false", File.ReadAllText(_h.ConfigFile));
            Assert.Equal(400, _h.Get("/bgdust?on=yes").Status);
            Assert.Equal(400, _h.Get("/bgdust").Status);

            // dust switched off by a background change comes back when turned on and the background is set again
            bool Dust() { bool d = false; _h.OnMain(() => d = GameObject.Find("e_ai_ef_BGdust00_white") != null); return d; }
            // The last write above set BgDust to false, so a background change removes the dust.
            _h.GetJson("/scenecolor?bg=1,2,3");
            Assert.False(Dust());
            _h.Get("/bgdust?on=1");
            _h.GetJson("/scenecolor?bg=1,2,3");
            Assert.True(Dust());
            // Turned off again so later tests start with BgDust false.
            _h.Get("/bgdust?on=0");
        }

        [Fact]
        public void MannequinAppliesSkinNipLipPosePauseAndPushUp()
        {
            // mannequin=1 expands to default keys: grey skin 225, nip=0, lip=0, posepause=1 and
            // pushup=1. sgloss is applied to the body but does not appear in the applied text.
            var r = _h.GetJson("/scenecolor?mannequin=1&sgloss=0.25");
            Assert.Equal("skin=225,225,225,nip=0,lip=0,posepause=1,pushup=1", r.GetProperty("applied").GetString());
            var body = Cha.chaFile.custom.body;
            Assert.Equal(new Color(225f / 255f, 225f / 255f, 225f / 255f, 1f), body.skinColor);
            Assert.Equal(0.25f, body.skinGlossPower);
            // nip=0 shows as a nipple colour with alpha 0.
            Assert.Equal(0f, body.nipColor.a);
            Assert.Equal(0, Cha.chaFile.custom.face.makeup.lipId);
            Assert.False(CustomBase.Instance.playPoseAnime);
            var pu = Cha.GetComponent<PushUpAI.PushUpController>();
            Assert.True(pu.Info.Bra.EnablePushUp && pu.Info.Top.EnablePushUp && pu.Info.Top.HideNipples);
            Assert.Equal(0f, pu.Info.Bra.Firmness);
            // Recalculated counts the controller's recalculations, which is used below to show
            // that pushup=0 makes no call.
            int calls = pu.Recalculated;
            Assert.True(calls > 0);

            // given keys win over the mannequin defaults; pushup=0 leaves the controller alone
            r = _h.GetJson("/scenecolor?mannequin=1&skin=100,110,120&posepause=0&pushup=0");
            // The given skin replaces the mannequin grey, posepause=0 resumes the pose animation
            // and pushup drops out of the applied text.
            Assert.Equal("skin=100,110,120,nip=0,lip=0,posepause=0", r.GetProperty("applied").GetString());
            Assert.Equal(new Color(100f / 255f, 110f / 255f, 120f / 255f, 1f), body.skinColor);
            Assert.True(CustomBase.Instance.playPoseAnime);
            Assert.Equal(calls, pu.Recalculated);
        }

        [Fact]
        public void SetSkinColorIsReadBack()
        {
            // Only the channels given change: r=0.9 sets red while green reads back as before.
            // Values come back as strings.
            var before = _h.GetJson("/skincolor").GetProperty("color");
            Assert.Equal("skincolor", _h.GetJson("/setskincolor?r=0.9&metallic=0.3").GetProperty("applied").GetString());
            var s = _h.GetJson("/skincolor");
            Assert.Equal("0.9", s.GetProperty("color")[0].GetString());
            Assert.Equal(before[1].GetString(), s.GetProperty("color")[1].GetString());
            Assert.Equal("0.3", s.GetProperty("metallic").GetString());
        }

        [Fact]
        public void CamSetMovesTheTargetAndClampsFov()
        {
            // The reply lists the whole camera state after the change, with unchanged values
            // filled in from the current state. fov=200 is clamped to 150.
            Assert.Equal("tx=1&ty=0.9&tz=0&rx=0&ry=180&rz=0&fov=150", _h.GetJson("/camset?tx=1&fov=200").GetProperty("applied").GetString());
            var c = _h.GetJson("/camget");
            Assert.Equal("maker", c.GetProperty("scene").GetString());
            Assert.Equal("1,0.9,0", c.GetProperty("target").GetString());
            Assert.Equal("150", c.GetProperty("fov").GetString());
            // fov=0 is clamped to 1, and changing only the angle leaves the target where tx put
            // it.
            _h.GetJson("/camset?fov=0&ry=90");
            c = _h.GetJson("/camget");
            Assert.Equal("1", c.GetProperty("fov").GetString());
            Assert.Equal("0,90,0", c.GetProperty("angle").GetString());
            Assert.Equal("1,0.9,0", c.GetProperty("target").GetString());
        }

        [Fact]
        public void SetClothColorHexFinalChannelsAndErrors()
        {
            // In the default mode the hex is written as is. The preview multiplies it by the blank
            // texture's 0.8: 0xFF becomes 0xCC and 0x80 (128) becomes 102.4, or 0x66.
            var col = _h.GetJson("/setclothcolor?slot=0&ci=0&hex=FF8000").GetProperty("color");
            Assert.Equal("#FF8000", col.GetProperty("written").GetString());
            Assert.Equal("#FF8000", col.GetProperty("expected").GetString());
            Assert.Equal("#CC6600", col.GetProperty("preview").GetString());   // the blank cloth texture is #CCCCCC
            var c0 = _h.GetJson("/clothcolor?slot=0").GetProperty("colors")[0];
            // Channels are reported in 0 to 1 with three decimals, so 128/255 = 0.50196 reads
            // 0.502.
            Assert.Equal("[\"1\",\"0.502\",\"0\",\"1\"]", c0.GetProperty("baseColor").GetRawText());

            // mode=final writes the setting that gives the colour over the texture average
            col = _h.GetJson("/setclothcolor?slot=1&ci=0&hex=336699&mode=final").GetProperty("color");
            // In final mode the written setting differs from the expected colour, because it is
            // computed from the texture average.
            Assert.Equal("#204000", col.GetProperty("written").GetString());
            Assert.Equal("#336699", col.GetProperty("expected").GetString());
            // another item in the slot, whose texture is darker, is sampled afresh
            _h.Batch("clothes 1 " + (Cha.nowCoordinate.clothes.parts[1].id == 1 ? 2 : 1));
            _h.OnMain(() =>
            {
                var dark = new Texture2D(4, 4);
                dark.SetPixels(new Color[16]);
                dark.Apply();
                // texMain is non-public, so reflection replaces it on all three texture creators
                // of slot 1. The replacement is a 4x4 texture whose default Color entries are all
                // zero.
                for (int s = 0; s < 3; s++) typeof(CustomTextureCreate).GetField("texMain", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Cha.ctCreateClothes[1, s], dark);
            });
            col = _h.GetJson("/setclothcolor?slot=1&ci=0&hex=336699&mode=final").GetProperty("color");
            // A different written value shows that the darker texture was sampled, not a value
            // kept from the earlier item.
            Assert.NotEqual("#204000", col.GetProperty("written").GetString());

            // g=0.25 changes only the green of colour 1; gloss sets its gloss, and hide0=1 sets
            // the first hide option.
            var r = _h.GetJson("/setclothcolor?slot=0&ci=1&g=0.25&gloss=0.7&hide0=1");
            Assert.True(r.GetProperty("colorRefreshed").GetBoolean());
            Assert.True(r.GetProperty("hideWrittenNoRefresh").GetBoolean());
            var cl = _h.GetJson("/clothcolor?slot=0");
            Assert.Equal("0.25", cl.GetProperty("colors")[1].GetProperty("baseColor")[1].GetString());
            Assert.Equal("0.7", cl.GetProperty("colors")[1].GetProperty("gloss").GetString());
            Assert.Equal("[1,0]", cl.GetProperty("hideOpt").GetRawText());
            // Clears hide0 so that later reads of slot 0 see it off.
            _h.GetJson("/setclothcolor?slot=0&ci=1&hide0=0");

            // Errors come back in the body text. Both endpoints check the slot range, and ci must
            // be below 3.
            Assert.Contains("hex 格式错", _h.Get("/setclothcolor?slot=0&ci=0&hex=XYZ").Body);
            Assert.Contains("slot 越界", _h.Get("/setclothcolor?slot=99&ci=0&r=1").Body);
            Assert.Contains("slot 越界", _h.Get("/clothcolor?slot=-1").Body);
            Assert.Contains("ci 越界", _h.Get("/setclothcolor?slot=0&ci=3&r=1").Body);
        }

        [Fact]
        public void StatsShowsTheHostFrameRateAndReadyTheLoadState()
        {
            // Gives the host over a second of frames before /stats is read.
            Thread.Sleep(1200);
            double fps = _h.GetJson("/stats").GetProperty("fps").GetDouble();
            // Accepts 30 to 75 fps as the host's normal rate.
            Assert.InRange(fps, 30, 75);
            var r = _h.GetJson("/ready");
            Assert.True(r.GetProperty("ready").GetBoolean());
            Assert.True(r.GetProperty("load_end").GetBoolean());
            Assert.False(r.GetProperty("reload_in_progress").GetBoolean());
        }
    }
}
