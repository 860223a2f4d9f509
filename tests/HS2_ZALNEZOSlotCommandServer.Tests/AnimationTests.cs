/*
 * Drives the plug-in's animation endpoints over HTTP and checks the effect on the hosted
 * characters. It covers reloading groups from the groups file, listing them in the manifest,
 * playing and stepping through a group, refused requests, wetness, tears and clothes state, reset
 * in maker mode, and the screenshot. The Anim helpers are shared by a maker-mode class and a
 * studio-mode class. Each constructor rewrites the groups file and reloads it, so every test
 * starts with groups A and B. Tests that change the character set it back before they end, because
 * one fixture serves every test in the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using AIChara;
using CharaCustom;
using UnityEngine;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    /// <summary>
    /// Tests built on this fixture see the manifest report mode "studio", while the plain
    /// HostFixture reports "maker".
    /// </summary>
    public class AnimStudioFixture : HostFixture { public AnimStudioFixture() : base(true, "") { } }

    static class Anim
    {
        /// <summary>Writes two groups of three states to the groups file and reloads it, as a user would.</summary>
        public static void WriteGroups(HostFixture h)
        {
            // Group A uses controller a_ctrl with states s0 to s2, and B uses b_ctrl with t0 to
            // t2. The assertions below compare against exactly these names.
            File.WriteAllText(Path.Combine(h.ConfigDir, "HS2ACGManagera.groups.json"),
                "{\"groups\":[{\"name\":\"A\",\"bundle\":\"studio/anim/a.unity3d\",\"asset\":\"a_ctrl\",\"manifest\":\"\",\"anims\":[\"s0\",\"s1\",\"s2\"]}," +
                "{\"name\":\"B\",\"bundle\":\"studio/anim/b.unity3d\",\"asset\":\"b_ctrl\",\"manifest\":\"\",\"anims\":[\"t0\",\"t1\",\"t2\"]}]}");
            // Only this exact body counts as a successful reload; any other reply fails the test
            // before the groups are relied on.
            Assert.Equal("{\"ok\":true,\"msg\":\"reloaded\"}", h.Get("/reload").Body);
        }

        /// <summary>The controller and the state the character's animator plays.</summary>
        public static string Playing(HostFixture h, ChaControl c)
        {
            string s = null;
            // Animator state belongs to the frame thread, so it is read inside OnMain. The private
            // "state" field is fetched by reflection and joined to the controller name, giving for
            // example "a_ctrl/s1". The result is null when the character has no animBody.
            h.OnMain(() => s = c.animBody == null ? null : c.animBody.runtimeAnimatorController.name + "/" +
                typeof(Animator).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c.animBody));
            return s;
        }

        /// <summary>
        /// Fails the test if the endpoint reports success, and otherwise returns the error text for
        /// exact or prefix comparison.
        /// </summary>
        public static string Err(HostFixture h, string path)
        {
            var j = h.GetJson(path);
            Assert.False(j.GetProperty("ok").GetBoolean());
            return j.GetProperty("error").GetString();
        }
    }

    public class AnimationTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        /// <summary>
        /// xUnit builds a new instance for every test, so the groups file is rewritten and reloaded
        /// before each one.
        /// </summary>
        public AnimationTests(HostFixture h) { _h = h; Anim.WriteGroups(h); }

        /// <summary>
        /// In maker mode the first hosted character is the one the endpoints act on when no chara
        /// parameter is given.
        /// </summary>
        ChaControl Cha => _h.Host.Characters[0];

        [Fact]
        public void ReloadedGroupsAreListedInManifest()
        {
            var m = _h.GetJson("/manifest");
            Assert.Equal("maker", m.GetProperty("mode").GetString());
            Assert.Equal("maker", m.GetProperty("charas")[0].GetProperty("name").GetString());
            var g = m.GetProperty("groups").EnumerateArray().ToArray();
            Assert.Equal(new[] { "A", "B" }, g.Select(e => e.GetProperty("name").GetString()));
            Assert.Equal(3, g[1].GetProperty("count").GetInt32());
            Assert.Equal("t2", g[1].GetProperty("anims")[2].GetString());
        }

        [Fact]
        public void PlayStepsAndWrapsThroughTheGroup()
        {
            // Index 1 of A is s1, so the animator must play a_ctrl/s1 and /current must report
            // group A, anim s1, index 1.
            Assert.Equal("{\"ok\":true,\"msg\":\"played\"}", _h.Get("/play?group=A&index=1").Body);
            Assert.Equal("a_ctrl/s1", Anim.Playing(_h, Cha));
            var c = _h.GetJson("/current");
            Assert.Equal(("A", "s1", 1), (c.GetProperty("group").GetString(), c.GetProperty("anim").GetString(), c.GetProperty("index").GetInt32()));
            // From s1, next moves to s2, the last of the three states.
            _h.Get("/next");
            Assert.Equal("a_ctrl/s2", Anim.Playing(_h, Cha));
            // Next from the last state wraps to s0.
            _h.Get("/next");
            Assert.Equal("s0", _h.GetJson("/current").GetProperty("anim").GetString());
            // Prev from index 0 wraps back to index 2 (s2), and the animator follows.
            _h.Get("/prev");
            c = _h.GetJson("/current");
            Assert.Equal(("s2", 2), (c.GetProperty("anim").GetString(), c.GetProperty("index").GetInt32()));
            Assert.Equal("a_ctrl/s2", Anim.Playing(_h, Cha));
            // another group loads its own controller and starts from its index
            _h.Get("/play?group=B&index=0");
            Assert.Equal("b_ctrl/t0", Anim.Playing(_h, Cha));
        }

        [Fact]
        public void PlayRefusesUnknownOrMissingGroupAndBadIndex()
        {
            Assert.Equal("unknown group 'Z'", Anim.Err(_h, "/play?group=Z&index=0"));
            Assert.Equal("missing 'group' parameter", Anim.Err(_h, "/play?index=0"));
            // Group A has three states, indices 0 to 2, so index 3 is out of range.
            Assert.Equal("no anim given / index out of range", Anim.Err(_h, "/play?group=A&index=3"));
        }

        [Fact]
        public void StateAndClothesChangeTheCharacter()
        {
            Assert.True(_h.GetJson("/state?wetness=0.5&tears=1").GetProperty("ok").GetBoolean());
            Assert.True(_h.GetJson("/clothes?slot=0&state=2").GetProperty("ok").GetBoolean());
            float wet = 0, tears = 0; byte cs = 0;
            _h.OnMain(() => { wet = Cha.fileStatus.wetRate; tears = Cha.fileStatus.tearsRate; cs = Cha.fileStatus.clothesState[0]; });
            Assert.Equal((0.5f, 1f, (byte)2), (wet, tears, cs));
            // A bad state value gets the same message prefix as a bad slot, so state 3 is refused
            // while state 2 above is accepted.
            Assert.StartsWith("slot must be 0-7", Anim.Err(_h, "/clothes?slot=9&state=0"));
            Assert.StartsWith("slot must be 0-7", Anim.Err(_h, "/clothes?slot=0&state=3"));
            // Puts the character back to dry, no tears and clothes state 0 for the other tests
            // sharing the fixture.
            _h.Get("/state?wetness=0&tears=0");
            _h.Get("/clothes?slot=0&state=0");
        }

        [Fact]
        public void ResetInMakerCyclesPosesAndClearsState()
        {
            int pose = 0;
            // The maker's pose number is recorded before playing. After reset it must be
            // unchanged, and the animator must play that pose's state in custom_pose_f.
            _h.OnMain(() => pose = Singleton<CustomBase>.Instance.poseNo);
            _h.Get("/play?group=A&index=2");
            Assert.Equal("{\"ok\":true,\"msg\":\"reset\"}", _h.Get("/reset").Body);
            int after = -1;
            _h.OnMain(() => after = Singleton<CustomBase>.Instance.poseNo);
            Assert.Equal(pose, after);
            Assert.Equal("custom_pose_f/pose_" + pose, Anim.Playing(_h, Cha));
            // Reset also clears the current group, so /current gives a null group and /next is
            // refused until a group is played again.
            Assert.Equal(JsonValueKind.Null, _h.GetJson("/current").GetProperty("group").ValueKind);
            Assert.Equal("no current group (play a group first)", Anim.Err(_h, "/next"));
        }

        [Fact]
        public void ShotIsAPngOfTheScreenSize()
        {
            // The screen size is set on the frame thread, and the finally block restores 1920x1080
            // even when an assertion fails.
            _h.OnMain(() => { Screen.width = 640; Screen.height = 360; });
            try
            {
                var png = _h.GetBytes("/shot", out var type);
                Assert.Equal("image/png", type);
                // The first four bytes are the PNG signature. Width and height are the big-endian
                // words at offsets 16 and 20 of the header chunk.
                Assert.Equal(0x89504E47u, BE(png, 0));
                Assert.Equal((640u, 360u), (BE(png, 16), BE(png, 20)));
            }
            finally { _h.OnMain(() => { Screen.width = 1920; Screen.height = 1080; }); }
        }

        /// <summary>
        /// Reads four bytes big-endian; for example 00 00 02 80 gives 640.
        /// </summary>
        static uint BE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    }

    public class AnimationStudioTests : IClassFixture<AnimStudioFixture>
    {
        readonly AnimStudioFixture _h;
        public AnimationStudioTests(AnimStudioFixture h) { _h = h; Anim.WriteGroups(h); }

        [Fact]
        public void CharaAddressesStudioCharactersByIndex()
        {
            // the plug-in refreshes its studio list every 30 frames
            JsonElement m = default;
            // Polls up to 100 times at 20 ms until two characters are listed. Because of the
            // assignment inside the condition, m keeps the last manifest that was fetched.
            for (int i = 0; i < 100 && (m = _h.GetJson("/manifest")).GetProperty("charas").GetArrayLength() < 2; i++) Thread.Sleep(20);
            Assert.Equal("studio", m.GetProperty("mode").GetString());
            Assert.Equal("Studio Chara 2", m.GetProperty("charas")[1].GetProperty("name").GetString());
            // chara=1 addresses the second studio character only, so the first character's
            // animator must not be playing a_ctrl/s1.
            Assert.True(_h.GetJson("/play?group=A&index=1&chara=1").GetProperty("ok").GetBoolean());
            Assert.Equal("a_ctrl/s1", Anim.Playing(_h, _h.Host.Characters[1]));
            Assert.NotEqual("a_ctrl/s1", Anim.Playing(_h, _h.Host.Characters[0]));
            Assert.Equal("s1", _h.GetJson("/current?chara=1").GetProperty("anim").GetString());
            // Playing on chara 1 leaves chara 0 with no current anim.
            Assert.Equal(JsonValueKind.Null, _h.GetJson("/current?chara=0").GetProperty("anim").ValueKind);
            _h.Get("/state?chara=1&wetness=0.5");
            float wet = -1;
            _h.OnMain(() => wet = _h.Host.Characters[1].fileStatus.wetRate);
            Assert.Equal(0.5f, wet);
            // The error from /play states the valid range (0..1), while the one from /current has
            // no range.
            Assert.Equal("chara index out of range (0..1)", Anim.Err(_h, "/play?group=A&index=0&chara=5"));
            Assert.Equal("chara index out of range", Anim.Err(_h, "/current?chara=5"));
        }
    }
}
