/*
 * Tests the catalogue endpoints against the rows of Catalog, which the checks treat as the
 * expected content. The endpoints covered are category lists, single thumbnails, the name and
 * accessory-parent exports, the list-info dump, a background thumbnail export and the thumbnail
 * fetch that depends on it. The export runs as a job: start it, poll until done, then read the
 * result. A second start is refused while a job is running. Thumbsfetch serves from a process-wide
 * item cache that only an export fills, so the fetch test empties that cache first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using GameStandIn;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    /// <summary>Catalogue jobs: lists, thumbnails, name/parent exports, list-info dump, thumbnail export and fetch.</summary>
    public class CatalogueTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// Shared host fixture for every test in this class.
        /// </summary>
        readonly HostFixture H;
        public CatalogueTests(HostFixture h) { H = h; }

        /// <summary>
        /// Builds id → name for one category with string keys, the same shape the endpoints return,
        /// so dictionaries can be compared directly.
        /// </summary>
        static Dictionary<string, string> Names(int cat) =>
            Catalog.Rows.Where(r => r.Cat == cat).ToDictionary(r => r.Id.ToString(), r => r.Name);

        /// <summary>
        /// Flattens a JSON object whose values are all strings; GetString throws on any other value
        /// kind.
        /// </summary>
        static Dictionary<string, string> Obj(JsonElement e) =>
            e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());

        /// <summary>
        /// Checks the PNG signature, then reads width and height as big-endian ints at offsets 16
        /// and 20.
        /// </summary>
        static (int w, int h) PngSize(byte[] png)
        {
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            // For example, bytes 00 00 01 00 give 256.
            int Be(int o) => png[o] << 24 | png[o + 1] << 16 | png[o + 2] << 8 | png[o + 3];
            return (Be(16), Be(20));
        }

        (int w, int h) ThumbSize(int cat, int id)
        {
            // Loads the catalogue thumbnail on the frame thread, so a served PNG can be compared
            // against the texture's real size.
            var r = Catalog.Find(cat, id);
            int w = 0, h = 0;
            H.OnMain(() => { var t = CommonLib.LoadAsset<UnityEngine.Texture2D>(r.ThumbAB, r.ThumbTex); w = t.width; h = t.height; });
            return (w, h);
        }

        /// <summary>
        /// The export directory is escaped because it goes into the query string.
        /// </summary>
        JsonElement RunExport(string scope)
        {
            // A refused start fails here, with the reply as the message.
            var s = H.GetJson("/exportthumbs/start?scope=" + scope + "&dir=" + Uri.EscapeDataString(Path.Combine(H.Root, "thumbs")));
            Assert.True(s.GetProperty("ok").GetBoolean(), s.ToString());
            return PollResult();
        }

        /// <summary>
        /// Waits up to 500 × 20 ms (10 s) for the job, requires an empty error, then fetches the
        /// full result.
        /// </summary>
        JsonElement PollResult()
        {
            for (int i = 0; i < 500 && !H.GetJson("/exportthumbs/poll").GetProperty("done").GetBoolean(); i++) Thread.Sleep(20);
            var p = H.GetJson("/exportthumbs/poll");
            Assert.True(p.GetProperty("done").GetBoolean());
            Assert.Equal("", p.GetProperty("error").GetString());
            return H.GetJson("/exportthumbs/result");
        }

        [Fact]
        public void Lists_give_the_catalogue_items_of_the_asked_category()
        {
            // Each path is paired with the catalogue category whose rows it must list.
            foreach (var (path, cat) in new[] { ("/list/clothes?sex=1&kind=0", 240), ("/list/clothes?sex=0&kind=1", 141),
                ("/list/hair?part=1", 301), ("/list/accessory?cat=351", 351) })
            {
                var j = H.GetJson(path);
                Assert.True(j.GetProperty("ok").GetBoolean(), path);
                var got = j.GetProperty("items").EnumerateArray().ToDictionary(e => e.GetProperty("id").GetInt32().ToString(), e => e.GetProperty("name").GetString());
                // Both sides are sorted by id, so item order in the reply does not matter, but the
                // id sets and names must match exactly.
                Assert.Equal(Names(cat).OrderBy(k => k.Key), got.OrderBy(k => k.Key));
            }
        }

        [Fact]
        public void Thumb_is_a_png_of_the_thumbnail_size_and_an_unknown_id_is_an_error()
        {
            // Besides the content type, the PNG must have the catalogue texture's dimensions.
            var png = H.GetBytes("/thumb/clothes?sex=1&kind=0&id=2", out var ct);
            Assert.Equal("image/png", ct);
            Assert.Equal(ThumbSize(240, 2), PngSize(png));
            // An id of 1000001 is served the same way as a base id.
            png = H.GetBytes("/thumb/accessory?cat=351&id=1000001", out ct);
            Assert.Equal("image/png", ct);
            Assert.Equal(ThumbSize(351, 1000001), PngSize(png));
            // An unknown id gets a JSON error instead of image bytes.
            var bad = H.GetJson("/thumb/clothes?sex=1&kind=0&id=99999");
            Assert.False(bad.GetProperty("ok").GetBoolean());
            Assert.True(bad.TryGetProperty("error", out _));
        }

        [Fact]
        public void Exportnames_maps_every_section_and_writes_the_same_json_to_ordermap()
        {
            // Besides answering, the endpoint writes the same body to ordermap.json under a
            // ZALNEZO folder in common application data.
            var r = H.Get("/exportnames");
            // The written file must match the HTTP body character for character.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZALNEZO", "ordermap.json");
            Assert.Equal(r.Body, File.ReadAllText(file));
            var j = JsonDocument.Parse(r.Body).RootElement;
            Assert.True(j.GetProperty("ok").GetBoolean());
            Assert.Equal(Names(240), Obj(j.GetProperty("clothes_f").GetProperty("0")));
            Assert.Equal(Names(247), Obj(j.GetProperty("clothes_f").GetProperty("7")));
            // Sections are keyed by number as strings, and clothes_m has only 0, 1, 4 and 7, in
            // that order.
            Assert.Equal(new[] { "0", "1", "4", "7" }, j.GetProperty("clothes_m").EnumerateObject().Select(p => p.Name));
            Assert.Equal(Names(144), Obj(j.GetProperty("clothes_m").GetProperty("4")));
            Assert.Equal(Names(303), Obj(j.GetProperty("hair").GetProperty("3")));
            Assert.Equal(Names(351), Obj(j.GetProperty("accessory").GetProperty("351")));
            Assert.Equal(Names(322), Obj(j.GetProperty("facebody").GetProperty("322")));
        }

        [Fact]
        public void Exportparents_lists_the_accessory_parent_names()
        {
            var j = H.GetJson("/exportparents");
            Assert.True(j.GetProperty("ok").GetBoolean());
            // The parent names must equal the game's AccessoryParentName array, in the same order.
            Assert.Equal(AIChara.ChaAccessoryDefine.AccessoryParentName, j.GetProperty("parents").EnumerateArray().Select(e => e.GetString()));
        }

        [Fact]
        public void Listinfo_dump_shows_an_accessorys_keys_and_its_ui_art()
        {
            // In the dump, key 1 is the category, 3 the id, 6 the name, 15 and 16 the main bundle
            // and object, and 30 the parent; the ui block gives the thumbnail's bundle and asset.
            var r = Catalog.Find(352, 2);
            var j = H.GetJson("/listinfo?cat=352&id=2");
            var keys = Obj(j.GetProperty("keys"));
            Assert.Equal("352", keys["1"]);
            Assert.Equal("2", keys["3"]);
            Assert.Equal(r.Name, keys["6"]);
            Assert.Equal(r.MainAB, keys["15"]);
            Assert.Equal(r.MainObj, keys["16"]);
            Assert.Equal(r.Parent, keys["30"]);
            Assert.False(keys.ContainsKey("4"));   // kind 0 counts as no value
            Assert.Equal(r.ThumbAB, j.GetProperty("ui").GetProperty("assetBundle").GetString());
            Assert.Equal(r.ThumbTex, j.GetProperty("ui").GetProperty("assetName").GetString());
            // An unknown id gives ok false.
            Assert.False(H.GetJson("/listinfo?cat=352&id=99999").GetProperty("ok").GetBoolean());
        }

        [Fact]
        public void Exportthumbs_indexes_the_catalogue_refuses_a_second_start_and_native_leaves_mods_out()
        {
            // The export directory under the fixture root, escaped for the query string.
            string dir = Uri.EscapeDataString(Path.Combine(H.Root, "thumbs"));
            JsonElement first = default, second = default;
            // Both starts while the frame thread is held, so the first job cannot have finished.
            H.OnMain(() => { first = H.GetJson("/exportthumbs/start?scope=all&dir=" + dir); second = H.GetJson("/exportthumbs/start?scope=all&dir=" + dir); });
            // The first start is accepted and the second refused, because the job was still
            // running.
            Assert.True(first.GetProperty("ok").GetBoolean());
            Assert.False(second.GetProperty("ok").GetBoolean());
            var all = PollResult();
            // Every row in the clothes, hair and accessory category ranges must appear in the
            // result under the key "cat_id".
            foreach (var r in Catalog.Rows.Where(r => r.Cat >= 240 && r.Cat <= 247 || r.Cat >= 300 && r.Cat <= 303 || r.Cat >= 351 && r.Cat <= 363))
                Assert.True(all.TryGetProperty(r.Cat + "_" + r.Id, out _), r.Cat + "_" + r.Id);

            // Row 240_2 is a base item; its guid is kept to compare with mod rows and the native
            // export.
            var top = all.GetProperty("240_2");
            var row = Catalog.Find(240, 2);
            Assert.Equal(row.Name, top.GetProperty("name").GetString());
            // This row's result carries the group name "Clothing".
            Assert.Equal("Clothing", top.GetProperty("group").GetString());
            string baseGuid = top.GetProperty("guid").GetString();
            var cols = top.GetProperty("colors").EnumerateArray().ToArray();
            Assert.Equal(3, cols.Length);
            // Colours are exported as ints from 0-1 floats × 255, truncated, so 0.5 becomes 127.
            for (int i = 0; i < 3; i++)
                Assert.Equal(new[] { (int)(row.Colors[i].r * 255f), (int)(row.Colors[i].g * 255f), (int)(row.Colors[i].b * 255f) },
                    new[] { cols[i].GetProperty("r").GetInt32(), cols[i].GetProperty("g").GetInt32(), cols[i].GetProperty("b").GetInt32() });
            // Accessory rows carry their parent as parentKey.
            Assert.Equal(Catalog.Find(356, 1).Parent, all.GetProperty("356_1").GetProperty("parentKey").GetString());
            // Row 300_1 has no colours entry.
            Assert.False(all.GetProperty("300_1").TryGetProperty("colors", out _));

            // The mod row carries its own guid, slot, local id and zipmod archive; a base row has
            // no zipmod.
            var mod = all.GetProperty("351_1000001");
            var mrow = Catalog.Find(351, 1000001);
            Assert.Equal(mrow.Guid, mod.GetProperty("guid").GetString());
            Assert.NotEqual(baseGuid, mrow.Guid);
            Assert.Equal(mrow.ModSlot, mod.GetProperty("slot").GetInt32());
            // For id 1000001 the local id equals the catalogue id.
            Assert.Equal(1000001, mod.GetProperty("local").GetInt32());
            Assert.Equal(Sideloader.Sideloader.ZipArchives[mrow.Guid], mod.GetProperty("zipmod").GetString());
            Assert.Equal(mrow.Parent, mod.GetProperty("parentKey").GetString());
            // Base rows carry no zipmod field.
            Assert.False(all.GetProperty("240_1").TryGetProperty("zipmod", out _));

            // The native scope keeps base rows with the same guid and leaves the 1000001 ids out.
            var native = RunExport("native");
            Assert.True(native.TryGetProperty("240_2", out var nTop));
            Assert.Equal(baseGuid, nTop.GetProperty("guid").GetString());
            Assert.False(native.TryGetProperty("240_1000001", out _));
            Assert.False(native.TryGetProperty("351_1000001", out _));
            // Native holds exactly the rows of the full export minus the catalogue rows with a
            // non-null Guid.
            Assert.Equal(all.EnumerateObject().Count() - Catalog.Rows.Count(r => r.Guid != null), native.EnumerateObject().Count());

            var mods = RunExport("mods");
            // In the mods run, poll's finished count equals the number of result entries that have
            // colours.
            Assert.Equal(mods.EnumerateObject().Count(e => e.Value.TryGetProperty("colors", out _)), H.GetJson("/exportthumbs/poll").GetProperty("finished").GetInt32());

            // a game locale with a decimal comma still writes JSON numbers
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // A culture that writes decimals with a comma is set on the frame thread for one
            // export and restored in the finally block.
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo was = null;
            // The old culture is saved on the same thread before being replaced.
            H.OnMain(() => { was = CultureInfo.CurrentCulture; CultureInfo.CurrentCulture = comma; });
            // If the numbers followed the culture, gloss would be written as 0,5 and the JSON
            // would not read back.
            try { mods = RunExport("mods"); }
            finally { H.OnMain(() => CultureInfo.CurrentCulture = was); }
            // Gloss must read back as the JSON number 0.5.
            Assert.Equal(0.5, mods.GetProperty("240_1000001").GetProperty("colors")[0].GetProperty("gloss").GetDouble());
        }

        [Fact]
        public void Thumbsfetch_refuses_before_an_export_then_serves_the_asked_pngs()
        {
            // The item cache is process-wide: empty it as a fresh game start would have it.
            typeof(Plugin).GetField("_itemsCache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // With the cache empty, the fetch is refused and the error points to
            // /exportthumbs/start.
            var empty = H.GetJson("/thumbsfetch?cat=240&ids=1,2");
            Assert.False(empty.GetProperty("ok").GetBoolean());
            Assert.Contains("/exportthumbs/start", empty.GetProperty("error").GetString());

            RunExport("all");
            // Ids 1 and 3 come back as base64 PNGs of their thumbnail size; 99999 is left out.
            var j = H.GetJson("/thumbsfetch?cat=240&ids=1,3,99999");
            Assert.Equal(ThumbSize(240, 1), PngSize(Convert.FromBase64String(j.GetProperty("1").GetString())));
            Assert.Equal(ThumbSize(240, 3), PngSize(Convert.FromBase64String(j.GetProperty("3").GetString())));
            Assert.False(j.TryGetProperty("99999", out _));
            var st = j.GetProperty("_stat");
            // _stat reports 3 ids wanted, 2 matched in the catalogue and 2 served from the cache.
            Assert.Equal((3, 2, 2), (st.GetProperty("want").GetInt32(), st.GetProperty("matched").GetInt32(), st.GetProperty("hit").GetInt32()));
        }
    }
}
