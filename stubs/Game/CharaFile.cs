// Stand-in for the game's AIChara character data (ChaFile, ChaFileControl, ChaFileCoordinate and their parts): the data model
// and real card files (PNG, then the data; MessagePack blocks listed in a header; a KKEx block of extended plug-in data).
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MessagePack;
using UnityEngine;

namespace AIChara
{
    public class ChaFileParameter
    {
        public byte sex;
        public string fullname = "";
    }

    public class ChaFileStatus
    {
        public int coordinateType;
        public byte[] clothesState = new byte[8];
        public float hohoAkaRate, nipStandRate, tearsRate, wetRate, skinGlossRate;
    }

    public class ChaFileMakeup
    {
        public class PaintInfo { public int id; public Color color = Color.white; public float glossPower = 0.5f, metallicPower; }
        public int eyeshadowId, cheekId, lipId;
        public Color eyeshadowColor = new Color(0.6f, 0.45f, 0.45f), cheekColor = new Color(0.95f, 0.6f, 0.6f), lipColor = new Color(0.85f, 0.45f, 0.45f);
        public float eyeshadowGloss = 0.3f, cheekGloss = 0.2f, lipGloss = 0.5f;
        public PaintInfo[] paintInfo = { new PaintInfo(), new PaintInfo() };
    }

    public class ChaFileFace
    {
        public class PupilInfo { public int pupilId, blackId; public Color pupilColor = new Color(0.3f, 0.2f, 0.15f), blackColor = Color.black, whiteColor = Color.white; }
        public int headId, skinId, detailId, beardId, eyebrowId, eyelashesId, hlId, moleId;
        public Color eyebrowColor = new Color(0.25f, 0.18f, 0.12f), eyelashesColor = new Color(0.1f, 0.08f, 0.06f), moleColor = new Color(0.3f, 0.2f, 0.15f),
            hlColor = Color.white, beardColor = new Color(0.2f, 0.15f, 0.1f);
        public PupilInfo[] pupil = { new PupilInfo(), new PupilInfo() };
        public ChaFileMakeup makeup = new ChaFileMakeup();
    }

    public class ChaFileBody
    {
        public int skinId, detailId, sunburnId, nipId, underhairId;
        public Color skinColor = new Color(0.96f, 0.86f, 0.8f), sunburnColor = new Color(0.8f, 0.6f, 0.45f), nipColor = new Color(0.9f, 0.65f, 0.6f),
            underhairColor = new Color(0.15f, 0.1f, 0.08f), nailColor = new Color(1f, 0.9f, 0.9f);
        public float skinGlossPower = 0.5f, skinMetallicPower, nipGlossPower = 0.5f, nailGlossPower = 0.6f;
        public ChaFileMakeup.PaintInfo[] paintInfo = { new ChaFileMakeup.PaintInfo(), new ChaFileMakeup.PaintInfo() };
    }

    public class ChaFileHair
    {
        public class PartsInfo
        {
            public class ColorInfo { public Color color = Color.white; }
            public class BundleInfo { public Vector3 moveRate, rotRate; public bool noShake; }
            public int id;
            public Color baseColor = new Color(0.3f, 0.2f, 0.15f), topColor = new Color(0.4f, 0.3f, 0.2f), underColor = new Color(0.2f, 0.12f, 0.1f), specular = new Color(0.6f, 0.6f, 0.6f);
            public float metallic, smoothness = 0.5f;
            public int meshType;
            public Color meshColor = Color.white;
            public Vector4 meshLayout = new Vector4(0.5f, 0.5f, 0.5f, 0.5f);
            public ColorInfo[] acsColorInfo = { new ColorInfo(), new ColorInfo(), new ColorInfo(), new ColorInfo() };
            public Dictionary<int, BundleInfo> dictBundle = new Dictionary<int, BundleInfo>();
        }
        public PartsInfo[] parts = { new PartsInfo(), new PartsInfo(), new PartsInfo(), new PartsInfo() };
    }

    public class ChaFileCustom
    {
        public ChaFileFace face = new ChaFileFace();
        public ChaFileBody body = new ChaFileBody();
        public ChaFileHair hair = new ChaFileHair();
    }

    public class ChaFileClothes
    {
        public class PartsInfo
        {
            public class ColorInfo
            {
                public Color baseColor = Color.white, patternColor = Color.white;
                public float glossPower = 0.5f, metallicPower, rotation;
                public int pattern;
                public Vector4 layout = new Vector4(10.5f, 10.5f, 0f, 0f);
            }
            public int id;
            public ColorInfo[] colorInfo = { new ColorInfo(), new ColorInfo(), new ColorInfo() };
            public float breakRate;
            public bool[] hideOpt = new bool[2];
        }
        public PartsInfo[] parts = Enumerable.Range(0, 8).Select(_ => new PartsInfo()).ToArray();
    }

    public class ChaFileAccessory
    {
        public class PartsInfo
        {
            public class ColorInfo { public Color color = Color.white; public float glossPower = 0.5f, metallicPower, smoothnessPower = 0.5f; }
            public int type = 350, id, hideCategory, hideTiming = 1;
            public string parentKey = "";
            public Vector3[,] addMove = { { Vector3.zero, Vector3.zero, Vector3.one }, { Vector3.zero, Vector3.zero, Vector3.one } };
            public ColorInfo[] colorInfo = { new ColorInfo(), new ColorInfo(), new ColorInfo(), new ColorInfo() };
            public bool noShake;
        }
        public PartsInfo[] parts = Enumerable.Range(0, 20).Select(_ => new PartsInfo()).ToArray();
    }

    public class ChaFileCoordinate
    {
        public ChaFileClothes clothes = new ChaFileClothes();
        public ChaFileAccessory accessory = new ChaFileAccessory();
        [NonSerialized] public string coordinateName = "";
        [NonSerialized] public byte[] pngData;
        /// <summary>Extended plug-in data (the card's KKEx tail): plug-in name → [version, data].</summary>
        [NonSerialized] public Dictionary<string, object> ExtendedData = new Dictionary<string, object>();

        public bool SaveFile(string path, int lang)
        {
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write(pngData ?? CardIO.BlankPng());
                bw.Write(CardIO.Product); bw.Write(CardIO.CoordMark); bw.Write(CardIO.Version); bw.Write(lang); bw.Write(coordinateName ?? "");
                var data = CardIO.Pack(CardIO.Enc(this));
                bw.Write(data.Length); bw.Write(data);
                if (ExtendedData.Count == 0) return true;
                var ext = CardIO.Pack(ExtendedData);
                bw.Write("KKEx"); bw.Write(1); bw.Write(ext.Length); bw.Write(ext);
            }
            return true;
        }

        public bool LoadFile(string path)
        {
            if (!File.Exists(path)) return false;
            byte[] d = File.ReadAllBytes(path);
            int png = CardIO.PngEnd(d);
            try
            {
                var br = new BinaryReader(new MemoryStream(d, png, d.Length - png));
                br.ReadInt32();
                if (br.ReadString() != CardIO.CoordMark) return false;
                br.ReadString(); br.ReadInt32();
                string name = br.ReadString();
                var c = (ChaFileCoordinate)CardIO.Dec(typeof(ChaFileCoordinate), CardIO.Unpack(br.ReadBytes(br.ReadInt32())));
                var ext = new Dictionary<string, object>();
                if (br.BaseStream.Position < br.BaseStream.Length && br.ReadString() == "KKEx") { br.ReadInt32(); ext = (Dictionary<string, object>)CardIO.Unpack(br.ReadBytes(br.ReadInt32())); }
                clothes = c.clothes; accessory = c.accessory; coordinateName = name; ExtendedData = ext;
                pngData = png > 0 ? d.AsSpan(0, png).ToArray() : null;
                return true;
            }
            catch (Exception e) when (e is EndOfStreamException || e is FormatException) { return false; }
        }
    }

    public class ChaFile
    {
        public ChaFileParameter parameter = new ChaFileParameter();
        public ChaFileCustom custom = new ChaFileCustom();
        public ChaFileCoordinate coordinate = new ChaFileCoordinate();
        public ChaFileStatus status = new ChaFileStatus();
        public byte[] pngData;
        /// <summary>Extended plug-in data (the card's KKEx block): plug-in name → [version, data].</summary>
        public Dictionary<string, object> ExtendedData = new Dictionary<string, object>();
        string userID = "", dataID = "";

        public bool SaveFile(string path, int lang)
        {
            var blocks = new List<(string, byte[])> { ("Custom", CardIO.Pack(CardIO.Enc(custom))), ("Coordinate", CardIO.Pack(CardIO.Enc(coordinate))),
                ("Parameter", CardIO.Pack(CardIO.Enc(parameter))), ("Status", CardIO.Pack(CardIO.Enc(status))) };
            if (ExtendedData.Count > 0) blocks.Add(("KKEx", CardIO.Pack(ExtendedData)));
            var infos = new List<object>();
            long pos = 0;
            foreach (var (name, data) in blocks)
            {
                infos.Add(new Dictionary<string, object> { ["name"] = name, ["version"] = CardIO.Version, ["pos"] = pos, ["size"] = (long)data.Length });
                pos += data.Length;
            }
            var header = CardIO.Pack(new Dictionary<string, object> { ["lstInfo"] = infos });
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write(pngData ?? CardIO.BlankPng());
                bw.Write(CardIO.Product); bw.Write(CardIO.CharaMark); bw.Write(CardIO.Version); bw.Write(lang); bw.Write(userID); bw.Write(dataID);
                bw.Write(header.Length); bw.Write(header); bw.Write(pos);
                foreach (var (_, data) in blocks) bw.Write(data);
            }
            return true;
        }

        public bool LoadFile(string path, int lang = 0, bool noLoadPNG = false, bool noLoadStatus = true) =>
            File.Exists(path) && Load(File.ReadAllBytes(path), 255, noLoadPNG, noLoadStatus);

        /// <summary>Reads a character card; a file that is no character card, or one of another sex than <paramref name="sex"/> (255 = any), is refused.</summary>
        internal bool Load(byte[] d, byte sex, bool noLoadPNG, bool noLoadStatus)
        {
            int png = CardIO.PngEnd(d);
            try
            {
                var br = new BinaryReader(new MemoryStream(d, png, d.Length - png));
                br.ReadInt32();
                if (br.ReadString() != CardIO.CharaMark) return false;
                br.ReadString(); br.ReadInt32();
                string uid = br.ReadString(), did = br.ReadString();
                var header = (IDictionary)CardIO.Unpack(br.ReadBytes(br.ReadInt32()));
                br.ReadInt64();
                int start = png + (int)br.BaseStream.Position;
                var blocks = new Dictionary<string, object>();
                foreach (IDictionary info in (IList)header["lstInfo"])
                    blocks[(string)info["name"]] = CardIO.Unpack(d.AsSpan(start + Convert.ToInt32(info["pos"]), Convert.ToInt32(info["size"])).ToArray());
                var prm = (ChaFileParameter)CardIO.Dec(typeof(ChaFileParameter), blocks["Parameter"]);
                if (sex != 255 && prm.sex != sex) return false;
                var cus = (ChaFileCustom)CardIO.Dec(typeof(ChaFileCustom), blocks["Custom"]);
                var crd = (ChaFileCoordinate)CardIO.Dec(typeof(ChaFileCoordinate), blocks["Coordinate"]);
                parameter = prm; custom = cus; coordinate = crd; userID = uid; dataID = did;
                if (!noLoadStatus) status = (ChaFileStatus)CardIO.Dec(typeof(ChaFileStatus), blocks["Status"]);
                ExtendedData = blocks.TryGetValue("KKEx", out var kk) ? (Dictionary<string, object>)kk : new Dictionary<string, object>();
                if (!noLoadPNG) pngData = png > 0 ? d.AsSpan(0, png).ToArray() : null;
                return true;
            }
            catch (Exception e) when (e is EndOfStreamException || e is FormatException) { return false; }
        }
    }

    public class ChaFileControl : ChaFile
    {
        public bool LoadCharaFile(string filename, byte sex = 255, bool noLoadPng = false, bool noLoadStatus = true) =>
            File.Exists(filename) && Load(File.ReadAllBytes(filename), sex, noLoadPng, noLoadStatus);

        /// <summary>Fills this file from one of the game's factory presets.</summary>
        public bool LoadFromAssetBundle(string assetBundleName, string assetName, bool noSetPNG = false, bool noLoadStatus = true)
        {
            foreach (var p in GameStandIn.Catalog.Presets)
                if (p.ab == assetBundleName && p.asset == assetName)
                {
                    var f = Preset(p.sex);
                    parameter = f.parameter; custom = f.custom; coordinate = f.coordinate; status = f.status;
                    return true;
                }
            return false;
        }

        /// <summary>The plain default character of a sex: first catalogue items, factory colours.</summary>
        internal static ChaFileControl Preset(byte sex)
        {
            var f = new ChaFileControl();
            f.parameter.sex = sex;
            f.parameter.fullname = sex == 1 ? "Default Female" : "Default Male";
            var face = f.custom.face;
            face.headId = face.skinId = face.detailId = face.eyebrowId = face.eyelashesId = face.hlId = 1;
            foreach (var p in face.pupil) p.pupilId = p.blackId = 1;
            if (sex == 1) face.makeup.eyeshadowId = face.makeup.cheekId = face.makeup.lipId = 1; else face.beardId = 1;
            var body = f.custom.body;
            body.skinId = body.detailId = body.nipId = body.underhairId = 1;
            if (sex == 0) body.skinColor = new Color(0.9f, 0.78f, 0.68f);
            f.custom.hair.parts[0].id = f.custom.hair.parts[1].id = 1;
            foreach (int kind in sex == 1 ? new[] { 0, 1, 2, 3, 7 } : new[] { 0, 1, 7 })
            {
                var part = f.coordinate.clothes.parts[kind];
                var row = GameStandIn.Catalog.Find(ChaControl.ClothesCat(sex, kind), 1);
                part.id = 1;
                for (int i = 0; i < 3; i++) part.colorInfo[i].baseColor = row.Colors[i];
            }
            return f;
        }
    }

    /// <summary>Card file layout and the MessagePack form of the data.</summary>
    internal static class CardIO
    {
        internal const int Product = 100;
        internal const string CharaMark = "【AIS_Chara】", CoordMark = "【AIS_Clothes】", Version = "1.0.0";

        internal static byte[] BlankPng() => GameStandIn.Catalog.Placeholder(252, 352, "card").EncodeToPNG();

        /// <summary>Where the PNG in front of the data ends (0 when there is none).</summary>
        internal static int PngEnd(byte[] d)
        {
            if (d.Length < 8 || d[0] != 0x89 || d[1] != 0x50 || d[2] != 0x4E || d[3] != 0x47) return 0;
            int p = 8;
            while (p + 12 <= d.Length)
            {
                int len = d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];
                bool end = d[p + 4] == 'I' && d[p + 5] == 'E' && d[p + 6] == 'N' && d[p + 7] == 'D';
                p += 12 + len;
                if (end) break;
            }
            return Math.Min(p, d.Length);
        }

        internal static T Clone<T>(T o) => (T)Dec(typeof(T), Enc(o));

        /// <summary>Data classes as plain maps of their public fields; colours and vectors as float arrays.</summary>
        internal static object Enc(object v)
        {
            switch (v)
            {
                case null: case string _: case bool _: case byte[] _: return v;
                case Color c: return new List<object> { c.r, c.g, c.b, c.a };
                case Vector3 p: return new List<object> { p.x, p.y, p.z };
                case Vector4 q: return new List<object> { q.x, q.y, q.z, q.w };
                case Enum e: return Convert.ToInt32(e);
                case IDictionary d:
                    var m = new Dictionary<object, object>();
                    foreach (DictionaryEntry e in d) m[Enc(e.Key)] = Enc(e.Value);
                    return m;
                case Array a when a.Rank == 2:
                    return Enumerable.Range(0, a.GetLength(0)).Select(i => (object)Enumerable.Range(0, a.GetLength(1)).Select(j => Enc(a.GetValue(i, j))).ToList()).ToList();
                case IList l: return l.Cast<object>().Select(Enc).ToList();
            }
            if (v.GetType().IsPrimitive) return v;
            return v.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => (f.Attributes & FieldAttributes.NotSerialized) == 0).ToDictionary(f => (object)f.Name, f => Enc(f.GetValue(v)));
        }

        internal static object Dec(Type t, object v)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string) || t == typeof(byte[])) return v;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt32(v));
            if (t.IsPrimitive) return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            var l = v as IList;
            float F(int i) => Convert.ToSingle(l[i]);
            if (t == typeof(Color)) return new Color(F(0), F(1), F(2), F(3));
            if (t == typeof(Vector3)) return new Vector3(F(0), F(1), F(2));
            if (t == typeof(Vector4)) return new Vector4(F(0), F(1), F(2), F(3));
            if (t.IsArray)
            {
                var et = t.GetElementType();
                if (t.GetArrayRank() == 2)
                {
                    int w = l.Count > 0 ? ((IList)l[0]).Count : 0;
                    var a2 = Array.CreateInstance(et, l.Count, w);
                    for (int i = 0; i < l.Count; i++) for (int j = 0; j < w; j++) a2.SetValue(Dec(et, ((IList)l[i])[j]), i, j);
                    return a2;
                }
                var a = Array.CreateInstance(et, l.Count);
                for (int i = 0; i < l.Count; i++) a.SetValue(Dec(et, l[i]), i);
                return a;
            }
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                var ga = t.GetGenericArguments();
                var d = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in (IDictionary)v) d[Dec(ga[0], e.Key)] = Dec(ga[1], e.Value);
                return d;
            }
            var o = Activator.CreateInstance(t);
            var map = (IDictionary)v;
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && map.Contains(f.Name)) f.SetValue(o, Dec(f.FieldType, map[f.Name]));
            return o;
        }

        internal static byte[] Pack(object o)
        {
            var buf = new ArrayBufferWriter<byte>();
            var w = new MessagePackWriter(buf);
            Write(ref w, o);
            w.Flush();
            return buf.WrittenSpan.ToArray();
        }

        static void Write(ref MessagePackWriter w, object o)
        {
            switch (o)
            {
                case null: w.WriteNil(); break;
                case string s: w.Write(s); break;
                case bool b: w.Write(b); break;
                case byte[] bin: w.Write(bin); break;
                case float f: w.Write(f); break;
                case double db: w.Write(db); break;
                case IDictionary d:
                    w.WriteMapHeader(d.Count);
                    foreach (DictionaryEntry e in d) { Write(ref w, e.Key); Write(ref w, e.Value); }
                    break;
                case IList l:
                    w.WriteArrayHeader(l.Count);
                    foreach (var x in l) Write(ref w, x);
                    break;
                default: w.Write(Convert.ToInt64(o, CultureInfo.InvariantCulture)); break;
            }
        }

        /// <summary>Maps with only string keys come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;.</summary>
        internal static object Unpack(byte[] bytes)
        {
            var r = new MessagePackReader(bytes);
            return Read(ref r);
        }

        static object Read(ref MessagePackReader r)
        {
            switch (r.NextMessagePackType)
            {
                case MessagePackType.Nil: r.ReadNil(); return null;
                case MessagePackType.Boolean: return r.ReadBoolean();
                case MessagePackType.Integer: long n = r.ReadInt64(); return n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : n;
                case MessagePackType.Float: return r.NextCode == MessagePackCode.Float32 ? (object)r.ReadSingle() : r.ReadDouble();
                case MessagePackType.String: return r.ReadString();
                case MessagePackType.Binary: return r.ReadBytes().Value.ToArray();
                case MessagePackType.Array:
                    var list = new List<object>();
                    for (int i = r.ReadArrayHeader(); i > 0; i--) list.Add(Read(ref r));
                    return list;
                case MessagePackType.Map:
                    var pairs = new List<KeyValuePair<object, object>>();
                    for (int i = r.ReadMapHeader(); i > 0; i--) { var k = Read(ref r); pairs.Add(new KeyValuePair<object, object>(k, Read(ref r))); }
                    if (pairs.All(p => p.Key is string)) return pairs.ToDictionary(p => (string)p.Key, p => p.Value);
                    return pairs.ToDictionary(p => p.Key, p => p.Value);
                default: r.Skip(); return null;
            }
        }
    }
}
