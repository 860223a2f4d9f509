using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace HS2_ZALNEZOSlotCommandServer
{
    /// <summary>
    /// 动画组清单（配置目录下 AnimGroupsPath）：{"groups":[{"name","bundle","asset","manifest","anims":[状态名…]}]}，
    /// 键名不分大小写。文件缺失则写出空清单；解析失败记日志并清空组。
    /// </summary>
    internal static class AnimDb
    {
        internal sealed class Group
        {
            public string Name { get; set; }
            public string Bundle { get; set; }
            public string Asset { get; set; }
            public string Manifest { get; set; }
            public List<string> Anims { get; set; }
        }

        sealed class GroupsFile
        {
            public List<Group> Groups { get; set; }
        }

        static List<Group> _groups = new List<Group>();

        public static List<Group> Groups { get { return _groups; } }

        public static void LoadOrCreate(string path, Action<string> log)
        {
            List<Group> groups = new List<Group>();
            try
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, "{\n  \"groups\": []\n}\n");
                    log("groups file not found, created empty one: " + path);
                }
                else
                {
                    GroupsFile f = JsonSerializer.Deserialize<GroupsFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (f != null && f.Groups != null)
                        foreach (Group g in f.Groups)
                        {
                            // A group without a name cannot be played, so it is left out.
                            if (g == null || string.IsNullOrEmpty(g.Name)) continue;
                            if (g.Anims == null) g.Anims = new List<string>();
                            groups.Add(g);
                        }
                    log("loaded " + groups.Count + " group(s) from " + path);
                }
            }
            catch (Exception ex)
            {
                groups.Clear();
                log("groups file failed to load (no groups): " + path + " — " + ex.Message);
            }
            _groups = groups;
        }

        public static Group FindGroup(string name)
        {
            if (name == null) return null;
            foreach (Group g in _groups) if (g.Name == name) return g;
            return null;
        }
    }
}
