/*
 * Exercises the plugin's background export of catalogue defaults over HTTP. A test starts a job
 * with /exportdefaults and polls /exportdefaults/status until it reports finished. It then reads
 * the JSON from /exportdefaults/result and checks it against colours taken straight from Catalog.
 * The Export helpers give both sides the same comma text, so an exported value and a catalogue
 * value compare as strings. The refusal tests run in their own class, and so on their own fixture,
 * where no export has started yet. They hold the frame thread so that a second start meets a job
 * that is still pending.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using GameStandIn;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    static class Export
    {
        /// <summary>
        /// Polls up to 300 times, 20 ms apart, and returns the first status whose finished flag is
        /// true; otherwise it throws TimeoutException. Every poll also checks that done never goes
        /// back and never passes total.
        /// </summary>
        public static JsonElement WaitFinished(HostFixture h)
        {
            int last = 0;
            for (int i = 0; i < 300; i++)
            {
                var s = h.GetJson("/exportdefaults/status");
                Assert.True(s.GetProperty("ok").GetBoolean());
                int done = s.GetProperty("done").GetInt32();
                // last starts at 0, so the first poll may report any done from 0 to total; a later
                // poll reporting fewer than the one before fails here.
                Assert.True(done >= last && done <= s.GetProperty("total").GetInt32());
                last = done;
                if (s.GetProperty("finished").GetBoolean()) return s;
                Thread.Sleep(20);
            }
            throw new System.TimeoutException("export did not finish");
        }

        /// <summary>
        /// Both overloads write only r, g and b, dropping alpha, with at most four decimals in
        /// invariant culture so a comma decimal separator cannot break the join; for example 0.5,
        /// 0.25 and 1 give "0.5,0.25,1".
        /// </summary>
        public static string Rgb(UnityEngine.Color c) => string.Join(",", new[] { c.r, c.g, c.b }.Select(v => v.ToString("0.####", CultureInfo.InvariantCulture)));
        /// <summary>
        /// Reads the first three array entries as doubles and formats them like the Color overload,
        /// so the widening from float to double is rounded away at four places.
        /// </summary>
        public static string Rgb(JsonElement a) => string.Join(",", a.EnumerateArray().Take(3).Select(v => v.GetDouble().ToString("0.####", CultureInfo.InvariantCulture)));
    }

    public class ExportDefaultsTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        public ExportDefaultsTests(HostFixture h) { _h = h; }

        [Fact]
        public void ExportWalksTheCatalogueAndRestoresTheOutfit()
        {
            // Puts accessory 352/2 into slot 0 before the snapshot, so the final comparison shows
            // that the export restores an outfit that is not all defaults.
            _h.Post("/batch", "accessory 0 352 2");
            string before = _h.Get("/chara").Body;
            // The start reply is compared verbatim, so any extra field in it fails this check.
            Assert.Equal("{\"ok\":true,\"started\":true}", _h.Get("/exportdefaults").Body);
            var s = Export.WaitFinished(_h);
            Assert.True(s.GetProperty("total").GetInt32() > 0);
            Assert.Equal(s.GetProperty("total").GetInt32(), s.GetProperty("done").GetInt32());
            var r = JsonDocument.Parse(_h.Get("/exportdefaults/result").Body).RootElement;
            // The key names are compared as a sequence, so the order of properties in the result
            // is part of what is checked.
            Assert.Equal(new[] { "haircolor", "chara", "clothes", "clothes_m", "accessory", "hairitems", "layouts", "presets", "facefull", "bodyfull", "failed" },
                r.EnumerateObject().Select(p => p.Name));
            Assert.Equal(0, r.GetProperty("failed").GetArrayLength());
            var top = r.GetProperty("clothes").GetProperty("0");
            // Result paths run category, item id, then colour index: clothes category 0, item 2,
            // colour 1 must hold the second colour of catalogue item 240/2.
            Assert.Equal(Export.Rgb(Catalog.Find(240, 2).Colors[1]), Export.Rgb(top.GetProperty("2").GetProperty("1").GetProperty("baseColor")));
            // The default scope leaves out item id 1000001, which the scope=all test expects to
            // find.
            Assert.False(top.TryGetProperty("1000001", out _));
            Assert.Equal(Export.Rgb(Catalog.Find(141, 2).Colors[0]), Export.Rgb(r.GetProperty("clothes_m").GetProperty("1").GetProperty("2").GetProperty("0").GetProperty("baseColor")));
            var acc = r.GetProperty("accessory").GetProperty("353").GetProperty("2");
            Assert.Equal(Export.Rgb(Catalog.Find(353, 2).Colors[2]), Export.Rgb(acc.GetProperty("c3")));
            // The third argument is the precision in decimal places, so m1 must round to 0.800.
            Assert.Equal(0.8, acc.GetProperty("m1").GetDouble(), 3);
            Assert.False(r.GetProperty("accessory").GetProperty("351").TryGetProperty("1000001", out _));
            Assert.Equal(Export.Rgb(Catalog.Find(303, 2).Colors[0]), Export.Rgb(r.GetProperty("hairitems").GetProperty("hair3").GetProperty("2").GetProperty("acsColors")[0]));
            Assert.True(r.GetProperty("chara").GetProperty("male").TryGetProperty("skin", out _));
            Assert.Equal(JsonValueKind.Number, r.GetProperty("facefull").GetProperty("female").GetProperty("headId").ValueKind);
            Assert.Equal(2, r.GetProperty("presets").GetProperty("hair_color").EnumerateObject().Count());
            Assert.Equal(before, _h.Get("/chara").Body);
        }

        [Fact]
        public void ScopeAllAlsoTakesModItems()
        {
            Assert.True(_h.GetJson("/exportdefaults?scope=all").GetProperty("started").GetBoolean());
            Export.WaitFinished(_h);
            var r = JsonDocument.Parse(_h.Get("/exportdefaults/result").Body).RootElement;
            Assert.Equal(Export.Rgb(Catalog.Find(240, 1000001).Colors[0]),
                Export.Rgb(r.GetProperty("clothes").GetProperty("0").GetProperty("1000001").GetProperty("0").GetProperty("baseColor")));
            Assert.True(r.GetProperty("accessory").GetProperty("351").TryGetProperty("1000001", out _));

            // an accessory whose asset pack is missing is one failure; the rest is still exported
            var star = Catalog.Find(351, 1000001);
            // star is the catalogue's own entry, so clearing MainAB changes it for the whole
            // process; the finally block puts the old value back.
            string ab = star.MainAB;
            star.MainAB = null;
            try
            {
                _h.GetJson("/exportdefaults?scope=all");
                var s = Export.WaitFinished(_h);
                Assert.Equal(s.GetProperty("total").GetInt32(), s.GetProperty("done").GetInt32());
                r = JsonDocument.Parse(_h.Get("/exportdefaults/result").Body).RootElement;
            }
            finally { star.MainAB = ab; }
            // Failures are listed as "category/id" text, and exactly this one is expected.
            Assert.Equal("[\"351/1000001\"]", r.GetProperty("failed").GetRawText());
            Assert.False(r.GetProperty("accessory").GetProperty("351").TryGetProperty("1000001", out _));
            // Accessory 363/2 is still exported, so a single failure does not stop the walk.
            Assert.True(r.GetProperty("accessory").GetProperty("363").TryGetProperty("2", out _));
        }
    }

    public class ExportDefaultsRefusalTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        public ExportDefaultsRefusalTests(HostFixture h) { _h = h; }

        [Fact]
        public void NoResultBeforeAnExportAndNoSecondStartWhileRunning()
        {
            // These checks run before anything has started this class's export, and status and
            // result each refuse with their own error.
            Assert.Equal("{\"ok\":false,\"error\":\"no export started\"}", _h.Get("/exportdefaults/status").Body);
            Assert.Equal("{\"ok\":false,\"error\":\"export not finished\"}", _h.Get("/exportdefaults/result").Body);
            // the frame thread is held, so the job cannot run on before the second call
            _h.OnMain(() =>
            {
                // The start is accepted while the frame thread is held, so the job has done no
                // work when the next request comes in.
                Assert.Equal("{\"ok\":true,\"started\":true}", _h.Get("/exportdefaults").Body);
                // Only the prefix is checked, because the total that follows the progress depends
                // on the catalogue size.
                Assert.StartsWith("{\"ok\":false,\"error\":\"export already running（finished=0/", _h.Get("/exportdefaults?scope=all").Body);
                Assert.False(_h.GetJson("/exportdefaults/status").GetProperty("finished").GetBoolean());
                Assert.Equal("{\"ok\":false,\"error\":\"export not finished\"}", _h.Get("/exportdefaults/result").Body);
            });
            Export.WaitFinished(_h);
            // Once the first job has finished, a new start is accepted again; the closing wait
            // keeps the fixture from being disposed mid-export.
            Assert.True(_h.GetJson("/exportdefaults").GetProperty("started").GetBoolean());
            Export.WaitFinished(_h);
        }
    }
}
