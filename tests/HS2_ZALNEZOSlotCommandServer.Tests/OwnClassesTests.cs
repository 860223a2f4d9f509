/*
 * Covers the plug-in's own helpers that the job tests do not reach. The first test builds
 * MessagePack bytes with the library's writer and checks the CLR type of each value
 * MiniMp.UnpackMap returns; it then checks that truncated and padded input throws. The second test
 * writes a groups file, calls /reload and reads /manifest. It then writes a broken file and checks
 * that loading leaves no groups and logs the file's path.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MessagePack;
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    /// <summary>What the job tests cannot reach in the plug-in's own classes: MiniMp's typing and error paths, a groups file that does not parse.</summary>
    public class OwnClassesTests : IClassFixture<HostFixture>
    {
        readonly HostFixture H;
        public OwnClassesTests(HostFixture h) { H = h; }

        [Fact]
        public void MiniMp_types_values_as_the_readers_expect_and_throws_on_bad_input()
        {
            // One map with eight entries, each using a different kind of value: ints, floats,
            // binary, an array and a nested map.
            var buf = new ArrayBufferWriter<byte>();
            var w = new MessagePackWriter(buf);
            w.WriteMapHeader(8);
            w.Write("i"); w.Write(7);
            // 3000000000 does not fit an int, so MiniMp must return a long for it, while 7 comes
            // back as an int.
            w.Write("big"); w.Write(3000000000u);
            w.Write("neg"); w.Write(-5000000000L);
            w.Write("f"); w.Write(1.5f);
            w.Write("d"); w.Write(2.25);
            w.Write("bin"); w.Write(new byte[] { 1, 2, 3 });
            w.Write("arr"); w.WriteArrayHeader(3); w.Write(true); w.WriteNil(); w.Write("s");
            // The nested map has the integer key 5, so MiniMp must return a general IDictionary
            // rather than Dictionary<string, object>.
            w.Write("byId"); w.WriteMapHeader(2); w.Write(5); w.Write("five"); w.Write("x"); w.Write(-1);
            w.Flush();
            byte[] b = buf.WrittenSpan.ToArray();

            Dictionary<string, object> d = MiniMp.UnpackMap(b);
            Assert.Equal(7, Assert.IsType<int>(d["i"]));
            Assert.Equal(3000000000L, Assert.IsType<long>(d["big"]));
            Assert.Equal(-5000000000L, Assert.IsType<long>(d["neg"]));
            Assert.Equal(1.5f, Assert.IsType<float>(d["f"]));
            Assert.Equal(2.25, Assert.IsType<double>(d["d"]));
            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.IsType<byte[]>(d["bin"]));
            Assert.Equal(new object[] { true, null, "s" }, Assert.IsType<List<object>>(d["arr"]));
            var byId = Assert.IsAssignableFrom<IDictionary>(d["byId"]);
            Assert.IsNotType<Dictionary<string, object>>(byId);
            Assert.Equal("five", byId[5]);
            Assert.Equal(-1, byId["x"]);

            // Every strict prefix of the bytes must throw, from the empty array up to one byte
            // short.
            for (int n = 0; n < b.Length; n++) Assert.ThrowsAny<Exception>(() => MiniMp.Unpack(b.Take(n).ToArray()));
            // A single trailing byte must also throw, so Unpack requires the input to be consumed
            // exactly.
            Assert.ThrowsAny<Exception>(() => MiniMp.Unpack(b.Concat(new byte[] { 0 }).ToArray()));
            Assert.ThrowsAny<Exception>(() => MiniMp.Unpack(new byte[] { 0x91, 0xc1 }));
            Assert.ThrowsAny<Exception>(() => MiniMp.UnpackMap(new byte[] { 0x91, 0x01 }));
        }

        [Fact]
        public void A_groups_file_that_does_not_parse_is_logged_and_leaves_no_groups()
        {
            string path = Path.Combine(H.ConfigDir, "HS2ACGManagera.groups.json");
            // A valid file first, to show that reload picks up groups from it before the broken
            // case.
            File.WriteAllText(path, "{\"groups\":[{\"name\":\"Walk\",\"bundle\":\"b\",\"asset\":\"a\",\"anims\":[\"s0\",\"s1\"]}]}");
            Assert.True(H.GetJson("/reload").GetProperty("ok").GetBoolean());
            Assert.Equal("Walk", H.GetJson("/manifest").GetProperty("groups")[0].GetProperty("name").GetString());

            File.WriteAllText(path, "{\"groups\":[{\"name\":");
            // Reload still answers ok with a broken file; the failure shows only in the log and
            // the empty group list.
            Assert.True(H.GetJson("/reload").GetProperty("ok").GetBoolean());
            Assert.Equal(0, H.GetJson("/manifest").GetProperty("groups").GetArrayLength());
            Assert.Contains("groups file failed to load (no groups): " + path, HostFixture.Log);
        }
    }
}
