/*
 * Drives the plug-in's outfit commands end to end through the shared HostFixture. Text batches and
 * /set requests go over HTTP, and the results are checked in two places: the JSON from /chara and
 * the live ChaControl. Reads of Unity objects are wrapped in OnMain so they run on the host's main
 * thread. All tests in the class share one fixture and so one character, and each test reads back
 * what it has just set. Accessory slots from 20 upward are read from MoreAccessories'
 * per-character data rather than from the base arrays.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using AIChara;
using CharaCustom;
using UnityEngine;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class OutfitTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        public OutfitTests(HostFixture h) { _h = h; }

        /// <summary>
        /// The first character on the host; every test in the class reads and changes this same
        /// one.
        /// </summary>
        ChaControl Cha => _h.Host.Characters[0];

        JsonElement[] Batch(string body) => _h.Batch(body);

        /// <summary>
        /// Returns the first element of the named /chara array whose key equals v. First throws
        /// when there is no match, so a missing slot fails the test instead of yielding a default
        /// element.
        /// </summary>
        static JsonElement Slot(JsonElement chara, string list, string key, int v) =>
            chara.GetProperty(list).EnumerateArray().First(e => e.GetProperty(key).GetInt32() == v);

        /// <summary>
        /// Slots 20 and above are held by MoreAccessories and indexed from zero there, so slot 25
        /// reads parts[5] and objAccessory[5]. Both callers run this inside OnMain because it
        /// touches live Unity objects.
        /// </summary>
        ChaFileAccessory.PartsInfo MaPart(int slot, out GameObject obj)
        {
            var d = MoreAccessoriesAIS.MoreAccessories._self.GetCharaData(Cha);
            obj = d.objAccessory[slot - 20];
            return d.parts[slot - 20];
        }

        [Fact]
        public void BatchOfEveryOpAppliesEachLine()
        {
            // There are twelve lines and the last is a comment, yet only eleven results are
            // expected, so a comment line produces no result entry.
            var res = Batch("clothes 0 2\nclothes 1 3\naccessory 0 351 1\naccessory 25 352 2\nhair 0 2\nresetcolors 0\n" +
                "faceitem 317 2 eye_l\nlight 255 200 200 1.5\nbg 10 20 30\nbgdust on\nbgflat off\n# a comment\n");
            Assert.Equal(11, res.Length);
            foreach (var r in res) Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            // The first line's result text ends with the new id in the form "→2)".
            Assert.EndsWith("→2)", res[0].GetProperty("result").GetString());

            var c = _h.GetJson("/chara");
            Assert.Equal(2, Slot(c, "clothes", "kind", 0).GetProperty("id").GetInt32());
            Assert.Equal(3, Slot(c, "clothes", "kind", 1).GetProperty("id").GetInt32());
            Assert.Equal(351, Slot(c, "accessory", "slot", 0).GetProperty("type").GetInt32());
            // Writing slot 25 grew the accessory capacity to at least 26 slots, numbered 0 to 25.
            Assert.True(c.GetProperty("acc_capacity").GetInt32() >= 26);
            _h.OnMain(() =>
            {
                Assert.Equal("ct_clothesTop", Cha.objClothes[0].name);
                Assert.NotNull(Cha.cmpAccessory[0]);
                var p = MaPart(25, out var obj);
                Assert.Equal((352, 2), (p.type, p.id));
                Assert.NotNull(obj);
                Assert.Equal(2, Cha.chaFile.custom.hair.parts[0].id);
                Assert.NotNull(Cha.objHair[0]);
                // The eye_l face item changed only the left pupil to 2; the right pupil keeps id
                // 1.
                Assert.Equal((2, 1), (Cha.chaFile.custom.face.pupil[0].pupilId, Cha.chaFile.custom.face.pupil[1].pupilId));
                Assert.Equal(1.5f, CustomBase.Instance.lightCustom.intensity);
                // The light's 0 to 255 components become a 0 to 1 Color with alpha 1, so 200 reads
                // as 200/255.
                Assert.Equal(new Color(1f, 200 / 255f, 200 / 255f, 1f), CustomBase.Instance.lightCustom.color);
                Assert.Equal(new Color(10 / 255f, 20 / 255f, 30 / 255f, 1f), Camera.main.backgroundColor);
            });
            // bgdust and bgflat persist to the plug-in's config file. A one-line batch then turns
            // bgflat back on, and its result reports bgflat=1.
            string cfg = File.ReadAllText(_h.ConfigFile);
            Assert.Contains("BgDust = true", cfg);
            Assert.Contains("BgFlat = false", cfg);
            Assert.Contains("bgflat=1", Batch("bgflat on")[0].GetProperty("result").GetString());
            Assert.Contains("BgFlat = true", File.ReadAllText(_h.ConfigFile));
        }

        [Fact]
        public void BadLinesAnswerTheirErrorsWhileGoodLinesApply()
        {
            // Nine bad lines, each failing differently, are followed by one good line. Together
            // they show that a failing line does not stop the rest of the batch.
            var res = Batch("clothes 0 99999\naccessory -1 351 1\nhair 0\nnosuch\nclothes 9 1\nbgdust ON\nfaceitem 313 1 eye_l\nfaceitem 999 1\n" +
                "light 1 2\nclothes 1 2\n");
            // Asserts that line i failed and returns its error text.
            string Err(int i) { Assert.False(res[i].GetProperty("ok").GetBoolean()); return res[i].GetProperty("error").GetString(); }
            Assert.Contains("99999", Err(0));
            Assert.Equal("bad slot/id", Err(1));
            // The missing id on "hair 0" surfaces as the runtime's index-out-of-range message
            // rather than as a usage line.
            Assert.Contains("Index was outside", Err(2));
            Assert.Equal("unknown op: nosuch", Err(3));
            Assert.Contains("kind 越界: 9", Err(4));
            // The upper-case "ON" is rejected, so only lower-case on and off are accepted.
            Assert.Equal("usage: bgdust on|off", Err(5));
            Assert.Contains("face_paint_0", Err(6));
            Assert.Contains("999", Err(7));
            Assert.StartsWith("usage: light", Err(8));
            Assert.True(res[9].GetProperty("ok").GetBoolean());
            // The last line still applied after nine failures in the same batch.
            Assert.Equal(2, Slot(_h.GetJson("/chara"), "clothes", "kind", 1).GetProperty("id").GetInt32());
        }

        [Fact]
        public void SetChangesOnePiece()
        {
            // /set carries a single op in its query parameters, and its reply holds ok followed by
            // the chara JSON.
            var r = _h.Post("/set?op=clothes&kind=1&id=1", "");
            Assert.Contains("\"ok\":true,\"chara\"", r.Body);
            Assert.Equal(1, Slot(_h.GetJson("/chara"), "clothes", "kind", 1).GetProperty("id").GetInt32());
            Assert.Contains("\"ok\":true,\"chara\"", _h.Post("/set?op=accessory&slot=2&type=353&id=2", "").Body);
            Assert.Contains("\"ok\":true,\"chara\"", _h.Post("/set?op=hair&part=1&id=2", "").Body);
            var c = _h.GetJson("/chara");
            Assert.Equal(2, Slot(c, "accessory", "slot", 2).GetProperty("id").GetInt32());
            _h.OnMain(() => Assert.Equal(2, Cha.chaFile.custom.hair.parts[1].id));
            // Through /set an unknown op is reported as "empty command", not as the batch path's
            // "unknown op" text.
            Assert.Contains("empty command", _h.Post("/set?op=nosuch", "").Body);
        }

        [Fact]
        public void ColoursFromLineOrPrefabDefaultsAndResets()
        {
            // Each helper reads _Color from the first renderer's material on the main thread and
            // returns it through a captured local.
            Color Main(int kind) { Color c = default; _h.OnMain(() => c = Cha.cmpClothes[kind].rendNormal01[0].material.GetColor("_Color")); return c; }
            Color AccMain(int slot) { Color c = default; _h.OnMain(() => c = Cha.cmpAccessory[slot].rendNormal[0].material.GetColor("_Color")); return c; }
            Color def = default, adef = default;

            // Colours follow the id as r,g,b triples in 0 to 1, separated by ';'. The first triple
            // becomes the main colour, so the material reads pure red.
            Assert.True(Batch("clothes 0 3 1,0,0;0,1,0 0.9")[0].GetProperty("ok").GetBoolean());
            Assert.Equal(new Color(1, 0, 0, 1), Main(0));
            // defMainColor01 is the item's default main colour, which differs from the red just
            // written.
            _h.OnMain(() => def = Cha.cmpClothes[0].defMainColor01);
            Assert.NotEqual(def, Main(0));
            Batch("resetcolors 0");
            Assert.Equal(def, Main(0));
            // Switching to another item with blue and back to item 3 with no colours gives the
            // default again, so a colourless line does not keep earlier colours.
            Batch("clothes 0 2 0,0,1\nclothes 0 3");
            Assert.Equal(def, Main(0));

            Batch("accessory 3 354 1 0,1,0;1,0,0 0.2");
            Assert.Equal(new Color(0, 1, 0, 1), AccMain(3));
            // Accessories follow the same rule, using defColor01 and the resetcolorsacc op.
            _h.OnMain(() => adef = Cha.cmpAccessory[3].defColor01);
            Batch("resetcolorsacc 3");
            Assert.Equal(adef, AccMain(3));
            // The reset also writes the defaults into the coordinate data, not only into the
            // material: stored colour 1 equals defColor02.
            _h.OnMain(() => Assert.Equal(Cha.cmpAccessory[3].defColor02, Cha.nowCoordinate.accessory.parts[3].colorInfo[1].color));
        }

        [Fact]
        public void ExtraSlotsNeedMoreAccessories()
        {
            // Destroying the component makes the plug-in run without it. The finally block adds it
            // back so later tests keep their extra slots.
            var ma = _h.Host.PluginObject.GetComponent<MoreAccessoriesAIS.MoreAccessories>();
            try
            {
                _h.OnMain(() => Object.Destroy(ma));
                var res = Batch("accessory 21 351 2\naccessory 1 351 2");
                // Slot 21 fails while slot 1 in the same batch succeeds. Capacity then reports the
                // base 20 slots and acc_ma reports false.
                Assert.Contains("requires MoreAccessories", res[0].GetProperty("error").GetString());
                Assert.True(res[1].GetProperty("ok").GetBoolean());
                var c = _h.GetJson("/chara");
                Assert.Equal(20, c.GetProperty("acc_capacity").GetInt32());
                Assert.False(c.GetProperty("acc_ma").GetBoolean());
            }
            finally { _h.OnMain(() => _h.Host.PluginObject.AddComponent<MoreAccessoriesAIS.MoreAccessories>()); }
            // Once the component is added again, slot 21 works with no further setup.
            Assert.True(Batch("accessory 21 351 2")[0].GetProperty("ok").GetBoolean());
            _h.OnMain(() => Assert.Equal(2, MaPart(21, out _).id));
        }
    }
}
