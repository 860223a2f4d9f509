/*
 * Tests the card-file commands: saving the current outfit, loading a card, saving one clothes or
 * accessory part as a coordinate file, wearing it, copying colours, applying overlay extended
 * data, and rendering a card between render init and end. Commands go either as newline-separated
 * batch lines, where each line gets its own result, or as endpoints with the card path URL-escaped
 * in the path. Cards are written to a "cards" directory under the fixture root, which all tests in
 * the class share. Results are read back through /chara and /clothcolor or directly from the
 * character on the frame thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using AIChara;
using KoiClothesOverlayX;
using MessagePack;
using UnityEngine;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class CardFileTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        readonly string _dir;
        /// <summary>
        /// Created once per test instance; the directory may already exist from earlier tests.
        /// </summary>
        public CardFileTests(HostFixture h) { _h = h; _dir = Path.Combine(h.Root, "cards"); Directory.CreateDirectory(_dir); }

        ChaControl Cha => _h.Host.Characters[0];
        string Card(string name) => Path.Combine(_dir, name);
        /// <summary>
        /// The card path goes into the URL path segment, so separators and spaces must be escaped.
        /// </summary>
        static string E(string path) => Uri.EscapeDataString(path);

        JsonElement[] Batch(string body) => _h.Batch(body);

        /// <summary>
        /// Passes each result element as the failure message, so a failed line shows its own error.
        /// </summary>
        void Ok(string body) { foreach (var r in Batch(body)) Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString()); }

        /// <summary>
        /// Ids of the worn clothes parts in slot order; Take(2) below looks at slots 0 and 1.
        /// </summary>
        int[] Clothes() => _h.GetJson("/chara").GetProperty("clothes").EnumerateArray().Select(e => e.GetProperty("id").GetInt32()).ToArray();

        /// <summary>
        /// Checks only that the reply body contains "saved".
        /// </summary>
        void SaveCurrent(string path) => Assert.Contains("\"saved\"", _h.Get("/savecurrent/" + E(path)).Body);

        [Fact]
        public void SaveCurrentThenLoadCardBringsTheOutfitBack()
        {
            // Saves an outfit of clothes 2 and 2 with hair 2, then changes all three, so the load
            // can only pass by restoring the card.
            Ok("clothes 0 2\nclothes 1 2\nhair 0 2");
            string a = Card("a.png");
            SaveCurrent(a);
            Ok("clothes 0 3\nclothes 1 1\nhair 0 3");

            // The endpoint answers as soon as the reload has started; the reload itself goes on
            // over later frames.
            Assert.Contains("\"reload\":\"started\"", _h.Get("/loadcard/" + E(a)).Body);
            var hold = new ManualResetEventSlim();
            // While the frame thread is blocked on hold, the reload cannot finish, so a batch sent
            // now must be answered with 503.
            EngineLoop.Post(() => hold.Wait());   // the frame thread waits, so the reload is still running
            // The finally releases the frame thread even if the status check fails; otherwise the
            // reload and every later test would hang.
            try { Assert.Equal(503, _h.Post("/batch", "clothes 0 1").Status); }
            finally { hold.Set(); }
            // Waits up to 100 × 20 ms for /ready, then checks that the load ended and the saved
            // clothes and hair came back.
            for (int i = 0; i < 100 && !_h.GetJson("/ready").GetProperty("ready").GetBoolean(); i++) Thread.Sleep(20);
            Assert.True(_h.GetJson("/ready").GetProperty("load_end").GetBoolean());
            Assert.Equal(new[] { 2, 2 }, Clothes().Take(2));
            _h.OnMain(() => Assert.Equal(2, Cha.chaFile.custom.hair.parts[0].id));
        }

        [Fact]
        public void SavePartWritesOnePartAndWearsetPutsItOn()
        {
            string top = Card("top.png"), acc = Card("acc.png"), plain = Card("plain.txt");
            // Slot 0 is saved alone to top.png and accessory slot 4 (type 355, id 2) alone to
            // acc.png, all in one batch.
            Ok("clothes 0 2\nclothes 1 3\naccessory 4 355 2\nsavepart 0 " + top + "\nsavepartacc 4 " + acc);
            var c = new ChaFileCoordinate();
            // The clothes file keeps only slot 0 with id 2; every other clothes part and every
            // accessory is zero.
            Assert.True(c.LoadFile(top));
            Assert.Equal(new[] { 2, 0, 0, 0, 0, 0, 0, 0 }, c.clothes.parts.Select(p => p.id));
            Assert.All(c.accessory.parts, p => Assert.Equal(0, p.id));
            // The saved file's image is the catalogue thumbnail of that clothes item.
            Assert.Equal(_h.GetBytes("/thumb/clothes?sex=1&kind=0&id=2", out _), c.pngData);
            // The same coordinate object is reused to read the accessory file, which holds no
            // clothes.
            Assert.True(c.LoadFile(acc));
            Assert.All(c.clothes.parts, p => Assert.Equal(0, p.id));
            Assert.Equal((355, 2), (c.accessory.parts[4].type, c.accessory.parts[4].id));

            // Wearing top.png puts clothes id 2 back on slot 0 after it was changed to 3.
            Ok("clothes 0 3\naccessory 4 351 1\nwearset " + top);
            Assert.Equal(2, Clothes()[0]);
            Ok("wearset " + acc);
            _h.OnMain(() => Assert.Equal(2, Cha.nowCoordinate.accessory.parts[4].id));
            File.WriteAllText(plain, "no card");
            // Three failing lines in one batch each get their own error: a text file that is not a
            // card, slot index 8, and a missing file.
            var bad = Batch("wearset " + plain + "\nsavepart 8 " + top + "\nwearset " + Card("none.png"));
            Assert.Contains("无法识别", bad[0].GetProperty("error").GetString());
            Assert.Contains("idx 越界: 8", bad[1].GetProperty("error").GetString());
            Assert.Contains("card not found", bad[2].GetProperty("error").GetString());
        }

        [Fact]
        public void ColorsFromCopiesOneSlotsColours()
        {
            string src = Card("colours.png");
            // Colours are written as semicolon-separated r,g,b triples with an optional gloss
            // after them. Clothes slot 0 gets red, green and blue plus gloss 0.9; accessory 1 gets
            // blue and red.
            Ok("clothes 0 2 1,0,0;0,1,0;0,0,1 0.9\naccessory 1 352 1 0,0,1;1,0,0");
            SaveCurrent(src);
            // Re-dressing slot 0 and resetting accessory 1's colours drops the custom colours, so
            // only colorsfrom and colorsfromacc can bring them back.
            Ok("clothes 0 2\nresetcolorsacc 1\ncolorsfrom " + src + " 0\ncolorsfromacc " + src + " 1");
            var cc = _h.GetJson("/clothcolor?slot=0").GetProperty("colors");
            // Each colour comes as four strings r, g, b, a with alpha 1; colour 0 is the red and
            // colour 2 the blue from the saved card.
            Assert.Equal("[\"1\",\"0\",\"0\",\"1\"]", cc[0].GetProperty("baseColor").GetRawText());
            Assert.Equal("0.9", cc[0].GetProperty("gloss").GetString());
            Assert.Equal("[\"0\",\"0\",\"1\",\"1\"]", cc[2].GetProperty("baseColor").GetRawText());
            // The accessory's first copied colour (0,0,1) must reach its renderer material, not
            // only the saved data.
            _h.OnMain(() => Assert.Equal(new Color(0, 0, 1, 1), Cha.cmpAccessory[1].rendNormal[0].material.GetColor("_Color")));
            // A missing card and slot index 8 fail one line each.
            var bad = Batch("colorsfrom " + Card("none.png") + " 0\ncolorsfrom " + src + " 8");
            Assert.Contains("card not found", bad[0].GetProperty("error").GetString());
            Assert.Contains("越界", bad[1].GetProperty("error").GetString());
        }

        [Fact]
        public void WearsetAppliesKcoxOverlaysFromACharacterCard()
        {
            // A plain character card wearing clothes 1 is saved first, then copied with overlay
            // data added.
            string plain = Card("plain.png"), kcox = Card("kcox.png");
            Ok("clothes 0 1");
            SaveCurrent(plain);
            byte[] png = null;
            // Texture, card loading and saving are done on the frame thread.
            _h.OnMain(() =>
            {
                png = new Texture2D(6, 4).EncodeToPNG();
                var f = new ChaFileControl();
                Assert.True(f.LoadCharaFile(plain));
                // Coordinate 0 maps ct_clothesTop to the PNG bytes, true and 1. The checks below
                // read these back as Override true and blend mode Multiply.
                var overlays = new Dictionary<int, Dictionary<string, object[]>> { [0] = new Dictionary<string, object[]> { ["ct_clothesTop"] = new object[] { png, true, 1 } } };
                f.ExtendedData["KCOX"] = new List<object> { 1, new Dictionary<string, object> { ["Overlays"] = MessagePackSerializer.Serialize(overlays) } };
                f.SaveFile(kcox, 0);
            });
            Ok("clothes 0 3");
            var r = Batch("wearset " + kcox)[0];
            // The batch result reports one overlay, but the texture itself is applied later.
            Assert.Contains("KCOX覆盖层 1", r.GetProperty("result").GetString());
            // the overlays land a second later, while frames run on
            var ctrl = Cha.GetComponent<KoiClothesOverlayController>();
            // Landed compares the controller's current ct_clothesTop bytes with the PNG on the
            // frame thread, and is false while no overlay is set.
            bool Landed() { bool l = false; _h.OnMain(() => l = ctrl.GetOverlayTex("ct_clothesTop", false)?.TextureBytes?.SequenceEqual(png) == true); return l; }
            // The overlay must not be present right after the batch; then it is polled for up to
            // 60 × 50 ms.
            Assert.False(Landed());
            for (int i = 0; i < 60 && !Landed(); i++) Thread.Sleep(50);
            _h.OnMain(() =>
            {
                var ov = ctrl.GetOverlayTex("ct_clothesTop", false);
                Assert.Equal(png, ov.TextureBytes);
                Assert.True(ov.Override);
                Assert.Equal(OverlayBlendingMode.Multiply, ov.BlendingMode);
                // The applied texture is 6 pixels wide, the size created above.
                Assert.Equal(6, ctrl.Applied["ct_clothesTop"].width);
            });
            // Wearing the character card also put on its clothes, id 1, replacing the 3 set
            // before.
            Assert.Equal(1, Clothes()[0]);
        }

        [Fact]
        public void RenderCardWearsTheCardAndSettles()
        {
            string chara = Card("render.png"), top = Card("rtop.png");
            Ok("clothes 0 2\nclothes 1 2");
            SaveCurrent(chara);
            Ok("savepart 1 " + top + "\nclothes 0 3\nclothes 1 1");

            // The r, g and b query values set the skin colour. The reply reports the wearset text
            // and a positive number of frames waited for the character to settle.
            var r = _h.GetJson("/rendercard/" + E(chara) + "?r=1&g=0.8&b=0.7");
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.True(r.GetProperty("settle_frames").GetInt32() > 0);
            Assert.StartsWith("穿戴完成: 衣服 ", r.GetProperty("wearset").GetString());
            Assert.Equal(new[] { 2, 2 }, Clothes().Take(2));
            Assert.Equal("[\"1\",\"0.8\",\"0.7\",\"1\"]", _h.GetJson("/skincolor").GetProperty("color").GetRawText());
            // The skin colour must reach the head renderer's material as well as /skincolor.
            _h.OnMain(() => Assert.Equal(new Color(1f, 0.8f, 0.7f, 1f), Cha.objHead.GetComponentInChildren<Renderer>().material.GetColor("_Color")));

            Ok("clothes 1 3");
            // A coordinate file is accepted too: top holds slot 1 with id 2, so slot 1 goes from 3
            // back to 2 and the new skin colour is applied.
            r = _h.GetJson("/rendercard/" + E(top) + "?r=0.5&g=0.4&b=0.3");
            Assert.Equal("applied", r.GetProperty("skincolor").GetString());
            Assert.Equal(2, Clothes()[1]);
            Assert.Equal("[\"0.5\",\"0.4\",\"0.3\",\"1\"]", _h.GetJson("/skincolor").GetProperty("color").GetRawText());

            // A missing card is answered with HTTP 400 and "card not found" in the body.
            var miss = _h.Get("/rendercard/" + E(Card("none.png")));
            Assert.Equal(400, miss.Status);
            Assert.Contains("card not found", miss.Body);
        }

        [Fact]
        public void RenderEndGivesBackTheOutfitOfRenderInit()
        {
            Ok("clothes 0 1\nclothes 1 2");
            // Renderinit backs up the outfit 1,2; renderend must restore it after the batch
            // changed it to 3,0.
            Assert.Contains("backup", _h.GetJson("/renderinit").GetProperty("result").GetString());
            Ok("clothes 0 3\nclothes 1 0");
            Assert.Equal("restored", _h.GetJson("/renderend").GetProperty("result").GetString());
            Assert.Equal(new[] { 1, 2 }, Clothes().Take(2));
            // A second renderend with no renderinit in between still answers, but its result says
            // the restore came with a warning.
            Assert.Contains("restored with warning", _h.GetJson("/renderend").GetProperty("result").GetString());
        }
    }
}
