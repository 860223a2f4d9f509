/*
 * Builds library cards on disk and feeds them to the applypart batch command, the render job
 * endpoints and the drag-and-drop hook. Results are checked through /chara and /clothcolor, and by
 * reading game objects directly on the frame thread. Card writes a small white PNG, then the byte
 * 4, the ASCII marker "SLTP", an int32 length in the machine's byte order and a MessagePack
 * envelope holding sig, t and d. With enc, the data is first serialized, XOR-ed and wrapped as
 * {enc, blob}. M, L and Mp build the maps, arrays and bytes the cards carry, and Main runs a
 * reader on the frame thread and returns what it read. All tests share one host and one character,
 * so each test checks only the slots it set itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using AIChara;
using MessagePack;
using MessagePack.Resolvers;
using UnityEngine;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class LibraryCardTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        readonly string _dir;
        public LibraryCardTests(HostFixture h)
        {
            _h = h;
            // three folders deep, so the texture pool's root (three parents up) lies inside the fixture's folder
            _dir = Path.Combine(h.Root, "lib", "a", "b", "c");
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// Every card is applied to, and read back from, the host's first character.
        /// </summary>
        ChaControl Cha => _h.Host.Characters[0];

        // ---- library cards: a PNG, then 0x04 "SLTP", an int32 length and the MessagePack envelope {sig, t, d} ----
        static readonly byte[] XorKey = Encoding.ASCII.GetBytes("XOR_KEY_PLACEHOLDER");
        /// <summary>
        /// The contractless resolver writes plain dictionaries and object arrays as MessagePack
        /// maps and arrays, with no attributes needed.
        /// </summary>
        static byte[] Mp(object o) => MessagePackSerializer.Serialize(o, ContractlessStandardResolver.Options);
        static Dictionary<string, object> M(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Arguments come in key/value pairs, so M("id", 2) gives {"id": 2}; a repeated key
            // keeps its last value.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        /// <summary>
        /// Returns the params array unchanged; null entries are kept and serialize as nil.
        /// </summary>
        static object[] L(params object[] a) => a;

        static byte[] Png(int w, int h, Color c)
        {
            var t = new Texture2D(w, h);
            t.SetPixels(Enumerable.Repeat(c, w * h).ToArray());
            return t.EncodeToPNG();
        }

        string Card(string name, string type, object data, bool enc = false, string magic = "SLTP")
        {
            if (enc)
            {
                byte[] raw = Mp(data);
                // Each byte is XOR-ed with XorKey[i % length], so the key repeats over a blob
                // longer than itself.
                for (int i = 0; i < raw.Length; i++) raw[i] ^= XorKey[i % XorKey.Length];
                data = M("enc", 1, "blob", raw);
            }
            // Passing magic separately lets a card fail the sig check while its frame marker stays
            // intact.
            byte[] env = Mp(M("sig", M("magic", magic), "t", type, "d", data));
            return Write(name, Png(2, 2, Color.white).Concat(new byte[] { 4, 0x53, 0x4C, 0x54, 0x50 }).Concat(BitConverter.GetBytes(env.Length)).Concat(env).ToArray());
        }

        string Write(string name, byte[] bytes)
        {
            string p = Path.Combine(_dir, name);
            File.WriteAllBytes(p, bytes);
            return p;
        }

        JsonElement ApplyPart(string path, string slot = null)
        {
            // The path is URL-escaped so spaces or non-ASCII characters cannot split the batch
            // line; the optional slot token follows it after a space.
            var r = _h.Post("/batch", "applypart " + Uri.EscapeDataString(path) + (slot != null ? " " + slot : ""));
            return JsonDocument.Parse(r.Body).RootElement.GetProperty("results")[0];
        }

        /// <summary>
        /// Returns result when ok is true and error otherwise, so one assertion covers both
        /// outcomes.
        /// </summary>
        static string Msg(JsonElement r) => r.GetProperty(r.GetProperty("ok").GetBoolean() ? "result" : "error").GetString();

        JsonElement Chara() => _h.GetJson("/chara");

        /// <summary>
        /// Copies the value out through a captured local, because OnMain only runs an Action and
        /// waits for it.
        /// </summary>
        T Main<T>(Func<T> f) { T v = default; _h.OnMain(() => v = f()); return v; }

        /// <summary>
        /// Extended slots start at 20, so slot 22 is parts[2] in the extra accessory list.
        /// </summary>
        ChaFileAccessory.PartsInfo Ext(int slot) => Main(() => MoreAccessoriesAIS.MoreAccessories._self.GetCharaData(Cha).parts[slot - 20]);

        [Fact]
        public void ClothesAndAccessoryCardsApplyWithModIdsResolved()
        {
            Assert.Equal("衣服 槽0 已应用", Msg(ApplyPart(Card("top.png", "clothes", M("index", 0, "part", M("id", 2, "colorInfo", L(M("baseColor", L(0.1f, 0.2f, 0.3f, 1f)))))))));
            var cc = _h.GetJson("/clothcolor?slot=0");
            Assert.Equal(2, cc.GetProperty("id").GetInt32());
            // /clothcolor returns colour parts as strings, so they are joined without
            // reformatting.
            Assert.Equal("0.1,0.2,0.3", string.Join(",", cc.GetProperty("colors")[0].GetProperty("baseColor").EnumerateArray().Take(3).Select(e => e.GetString())));

            Assert.True(ApplyPart(Card("lace.png", "clothes", M("index", 0, "part", M("id", 1, "guid", "com.example.lacetop")))).GetProperty("ok").GetBoolean());
            // The card's guid makes the plugin resolve catalogue id 1000001 instead of the card's
            // id of 1.
            Assert.Equal(1000001, Chara().GetProperty("clothes")[0].GetProperty("id").GetInt32());

            // enc: 1 envelope, mod guid on an accessory
            Assert.Equal("饰品 槽4 已应用", Msg(ApplyPart(Card("star.png", "accessory", M("index", 4, "part", M("type", 351, "id", 1, "guid", "com.example.starpin")), enc: true))));
            var a4 = Chara().GetProperty("accessory")[4];
            Assert.Equal(351, a4.GetProperty("type").GetInt32());
            Assert.Equal(1000001, a4.GetProperty("id").GetInt32());

            // an id missing from the catalogue stops at the precheck
            var bad = ApplyPart(Card("nosuch.png", "accessory", M("index", 5, "part", M("type", 352, "id", 99))));
            Assert.False(bad.GetProperty("ok").GetBoolean());
            Assert.Contains("物品不存在: 类别352 id=99", Msg(bad));
        }

        [Fact]
        public void ExtendedAccessoryAndSetCardsFillAndClearSlotsAbove20()
        {
            Assert.Equal("扩展饰品 槽22 已应用", Msg(ApplyPart(Card("ext.png", "accessory_ext", M("slot", 22, "data", M("type", 353, "id", 2))))));
            Assert.Equal((353, 2), (Ext(22).type, Ext(22).id));
            // Filling slot 22 raises the reported accessory capacity to at least 23.
            Assert.True(Chara().GetProperty("acc_capacity").GetInt32() >= 23);
            // Slot 5 lies below the extended range of 20 and up, so the card is refused.
            Assert.Equal("扩展饰品卡槽位损坏: 5", Msg(ApplyPart(Card("ext5.png", "accessory_ext", M("slot", 5, "data", M("type", 353, "id", 2))))));

            // Vanilla entry 1 is null, and nothing is given for slot 3 or above, while only
            // extended slot 21 is named.
            string set = Card("set.png", "accessory_set", M("vanilla", L(M("type", 351, "id", 2), null, M("type", 354, "id", 1)),
                "extended", M("21", M("type", 351, "id", 1, "guid", "com.example.starpin"))));
            Assert.Equal("饰品套装已应用", Msg(ApplyPart(set)));
            var acc = Chara().GetProperty("accessory");
            // Slots that are null or not listed end up as 350:0.
            Assert.Equal("351:2 350:0 354:1 350:0", string.Join(" ", Enumerable.Range(0, 4).Select(i => acc[i].GetProperty("type").GetInt32() + ":" + acc[i].GetProperty("id").GetInt32())));
            Assert.Equal((351, 1000001), (Ext(21).type, Ext(21).id));
            // Slot 22 was filled earlier in this test and is now cleared, so a set card empties
            // the extended slots it does not name.
            Assert.Equal(0, Ext(22).id);
        }

        [Fact]
        public void HairHairPartAndMeshPatternCards()
        {
            Assert.Equal("发型已应用", Msg(ApplyPart(Card("hair.png", "hair", M("parts", L(M("id", 2, "baseColor", L(1f, 0f, 0f, 1f)), M("id", 1), null, M("id", 0)))))));
            // hp is the live parts array, so the later reads see changes made by later cards
            // without being fetched again.
            var hp = Main(() => Cha.chaFile.custom.hair.parts);
            Assert.Equal(new[] { 2, 1 }, hp.Take(2).Select(p => p.id));
            Assert.Equal(new Color(1f, 0f, 0f, 1f), hp[0].baseColor);

            Assert.Equal("发型件3 已应用", Msg(ApplyPart(Card("back.png", "hair_part", M("index", 3, "part", M("id", 2, "meshType", 1))))));
            Assert.Equal((2, 1), (hp[3].id, hp[3].meshType));
            // Index 5 is past the hair parts this card type accepts, so the card is refused as
            // damaged.
            Assert.Equal("发型单件卡件位损坏: 5", Msg(ApplyPart(Card("hp5.png", "hair_part", M("index", 5, "part", M("id", 1))))));

            Assert.StartsWith("发纹理 2 → ", Msg(ApplyPart(Card("mesh.png", "meshptn", M("id", 2)))));
            // The mesh pattern card sets meshType 2 on every part among the first four whose id is
            // above 0.
            Assert.All(hp.Take(4).Where(p => p.id > 0), p => Assert.Equal(2, p.meshType));
        }

        [Fact]
        public void FaceAndBodyCardsByCategoryOrByTypeWithSlotToken()
        {
            // A face card addressed by categoryNo 314 sets eyebrowId.
            Assert.Equal("面部/身体已应用", Msg(ApplyPart(Card("brow.png", "face", M("categoryNo", 314, "part", M("id", 2))))));
            Assert.True(ApplyPart(Card("paint.png", "body", M("type", 313, "id", 2)), "body_paint_1").GetProperty("ok").GetBoolean());
            // The slot token eye_r routes a type 317 card to pupil[1] alone, so pupil[0] keeps id
            // 1.
            Assert.True(ApplyPart(Card("pupil.png", "face", M("type", 317, "id", 2)), "eye_r").GetProperty("ok").GetBoolean());
            var f = Main(() => Cha.chaFile.custom);
            Assert.Equal(2, f.face.eyebrowId);
            Assert.Equal(2, f.body.paintInfo[1].id);
            Assert.Equal((1, 2), (f.face.pupil[0].pupilId, f.face.pupil[1].pupilId));
            // Category 348 is rejected as not applicable on its own.
            Assert.Contains("不支持单独应用", Msg(ApplyPart(Card("ptn348.png", "body", M("categoryNo", 348, "part", M("id", 1))))));
        }

        [Fact]
        public void PatternCardSetsThePatternOnWornClothes()
        {
            Assert.StartsWith("图案 2 → ", Msg(ApplyPart(Card("ptn.png", "pattern", M("id", 2)))));
            var cc = _h.GetJson("/clothcolor?slot=0").GetProperty("colors");
            // Every colour entry of slot 0 must now carry pattern 2.
            Assert.All(cc.EnumerateArray(), c => Assert.Equal(2, c.GetProperty("pattern").GetInt32()));
            Assert.Equal("图案卡 id 损坏: -1", Msg(ApplyPart(Card("ptnbad.png", "pattern", M("id", -1)))));
        }

        [Fact]
        public void PlEntriesApplyOverlayAndMaterialEditorDataFromTexturePool()
        {
            // The texture pool sits in the card's folder and is named by tex_path; it maps KCOX
            // key k1 to a 4x4 PNG and ME key m1 to an 8x8 PNG, so the applied widths show which
            // image was used.
            Write("pool.bin", Mp(M("KCOX", M("k1", Png(4, 4, Color.black)), "ME", M("m1", Png(8, 8, Color.white)))));
            const string rn = "o_co_top_003";
            // TextureDictionary maps texture id 5 to pool key m1, and each property list is
            // MessagePack bytes nested inside the ME map.
            var me = M("TextureDictionary", Mp(new Dictionary<object, object> { [5] = "m1" }),
                "MaterialTexturePropertyList", Mp(L(M("RendererName", rn, "Property", "_MainTex", "TexID", 5))),
                "MaterialFloatPropertyList", Mp(L(M("RendererName", rn, "Property", "_Glossiness", "Value", "0.25"))),
                "MaterialColorPropertyList", Mp(L(M("RendererName", rn, "MaterialName", "co_top_003", "Property", "_Color", "Value", L(0.5f, 0.25f, 0.75f, 1f)))),
                "RendererPropertyList", Mp(L(M("RendererName", rn, "Property", 1, "Value", "5"), M("RendererName", rn, "Property", 0, "Value", "false"))));
            var kcox = M("0", M("ct_clothesTop", L("k1", true, 1)));
            // Each pl entry carries one extension's data under its key k, as base64 MessagePack.
            string card = Card("pl.png", "clothes", M("t", "clothes", "index", 0, "part", M("id", 3, "colorInfo", L(M("glossPower", 0.5f))), "tex_path", "pool.bin",
                "pl", L(M("k", "KCOX", "b", Convert.ToBase64String(Mp(kcox))), M("k", "ME", "b", Convert.ToBase64String(Mp(me))))));
            Assert.True(ApplyPart(card).GetProperty("ok").GetBoolean());
            _h.OnMain(() =>
            {
                var ov = Cha.GetComponent<KoiClothesOverlayX.KoiClothesOverlayController>();
                var tex = ov.Overlays["ct_clothesTop"];
                Assert.True(tex.Override);
                Assert.Equal(KoiClothesOverlayX.OverlayBlendingMode.Multiply, tex.BlendingMode);
                // Width 4 shows that the overlay texture came from pool key k1.
                Assert.Equal(4, ov.Applied["ct_clothesTop"].width);
                var r = Cha.GetComponentsInChildren<Renderer>(true).Single(x => x.name == rn);
                var m = r.materials[0];
                // Width 8 shows that _MainTex was filled from pool key m1 through TexID 5.
                Assert.Equal(8, m.GetTexture("_MainTex").width);
                Assert.Equal(0.25f, m.GetFloat("_Glossiness"));
                Assert.Equal(new Color(0.5f, 0.25f, 0.75f, 1f), m.GetColor("_Color"));
                // The last two checks are the results of the two RendererPropertyList entries.
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.TwoSided, r.shadowCastingMode);
                Assert.False(r.enabled);
            });
        }

        [Fact]
        public void DamagedCardsGiveTheirErrors()
        {
            Assert.Equal("非库卡（无 SLTP 标识）", Msg(ApplyPart(Write("plain.png", Png(2, 2, Color.black)))));
            // A frame that has the marker but a length field of 9999, with only one byte after it.
            Assert.Equal("SLTP 解析失败: SLTP 帧长度损坏", Msg(ApplyPart(Write("len.png", new byte[] { 4, 0x53, 0x4C, 0x54, 0x50, 0x0f, 0x27, 0, 0, 0x80 }))));
            // The frame marker is intact, but the envelope's sig.magic is SLTQ.
            Assert.Equal("SLTP 解析失败: 库卡标识校验失败（sig.magic 不符）", Msg(ApplyPart(Card("magic.png", "clothes", M("index", 0, "part", M("id", 1)), magic: "SLTQ"))));
            Assert.Equal("未知库卡类型: shoebox", Msg(ApplyPart(Card("type.png", "shoebox", M("id", 1)))));
        }

        JsonElement Render(string route)
        {
            // The first poll must answer 202 while the job is pending; polling then runs up to 100
            // times, 200 ms apart, until 200 arrives. A further poll answers 404, so a finished
            // result can be collected only once.
            string job = _h.GetJson(route).GetProperty("job").GetString();
            var r = _h.Get("/renderpoll/" + job);
            Assert.Equal(202, r.Status);
            for (int i = 0; i < 100 && r.Status == 202; i++) { Thread.Sleep(200); r = _h.Get("/renderpoll/" + job); }
            Assert.Equal(200, r.Status);
            Assert.Equal(404, _h.Get("/renderpoll/" + job).Status);
            return JsonDocument.Parse(r.Body).RootElement;
        }

        [Fact]
        public void RenderStartThenPollGivesPngAndCamera()
        {
            string card = Card("rtop.png", "clothes", M("index", 0, "part", M("id", 1, "colorInfo", L())));
            // Route segments are the card path, width, height, two values of 50 and the view name.
            var r = Render("/renderstart/" + Uri.EscapeDataString(card) + "/512/768/50/50/" + Uri.EscapeDataString("上装"));
            // The png field holds base64 image data, then a pipe, then the apply message.
            string[] png = r.GetProperty("png").GetString().Split('|');
            Assert.Equal("衣服 槽0 已应用", png[1]);
            var img = StbImageSharp.ImageResult.FromMemory(Convert.FromBase64String(png[0]));
            Assert.Equal((512, 768), (img.Width, img.Height));
            Assert.Equal("cf_J_Spine02_s", r.GetProperty("cam").GetProperty("bone").GetString());

            // empty path renders the current state; fov and height from the route
            r = Render("/renderstart//256/256/50/50/" + Uri.EscapeDataString("整身") + "/40/0.1");
            Assert.EndsWith("|", r.GetProperty("png").GetString());
            Assert.Equal(40, r.GetProperty("cam").GetProperty("fov").GetDouble());
            Assert.Equal(404, _h.Get("/renderpoll/nosuchjob").Status);

            // a hair part card is shown alone: the other parts but the front hair are emptied
            _h.Post("/batch", "hair 0 1\nhair 1 1\nhair 2 1");
            Render("/renderstart/" + Uri.EscapeDataString(Card("rback.png", "hair_part", M("index", 3, "part", M("id", 2)))) + "/64/64/50/50/" + Uri.EscapeDataString("整身"));
            // After the render the hair parts are 1, 0, 0, 2: the front hair is kept, the other
            // parts are emptied and the card's part sits at index 3, and this state stays after
            // the render.
            Assert.Equal(new[] { 1, 0, 0, 2 }, Main(() => Cha.chaFile.custom.hair.parts.Select(p => p.id).ToArray()));
        }

        [Fact]
        public void DroppedLibraryCardIsAppliedAndOtherFilesPassOn()
        {
            string card = Card("drop.png", "accessory", M("index", 6, "part", M("type", 356, "id", 1)));
            string plain = Write("notes.txt", Encoding.ASCII.GetBytes("hello"));
            // Both files are dropped together; the empty OnMain that follows runs on the frame
            // thread only after the drop call has returned.
            _h.OnMain(() => DragAndDrop.DragAndDrop.OnFiles(new List<string> { card, plain }));
            _h.OnMain(() => { });
            Assert.Contains("[SlotCmd] drag: drop.png → 饰品 槽6 已应用", HostFixture.Log);
            Assert.Equal(356, Chara().GetProperty("accessory")[6].GetProperty("type").GetInt32());
            // The on-screen notice is read from GUI's private static lastLabel through reflection,
            // as a (Rect, string, GUIStyle) tuple.
            var label = ((Rect, string, GUIStyle))typeof(GUI).GetField("lastLabel", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("drop.png → 饰品 槽6 已应用", label.Item2);
            Assert.Contains(plain, DragAndDrop.DragAndDrop.Received);
            // The handled library card is kept back, while the text file goes on to the next
            // receiver in DragAndDrop.Received.
            Assert.DoesNotContain(card, DragAndDrop.DragAndDrop.Received);

            _h.OnMain(() => DragAndDrop.DragAndDrop.OnFiles(new List<string> { Card("dropbad.png", "nothing", M()) }));
            // A card of unknown type is logged as a failure with its file name and the error.
            Assert.Contains("[SlotCmd] drag FAILED: dropbad.png → 未知库卡类型: nothing", HostFixture.Log);
        }
    }
}
