// Stand-in for the Sideloader plug-in: the zipmod archive of each mod guid, and the universal auto-resolver's table that
// maps a mod item's id inside its mod (Slot) to the id it got in this game (LocalSlot), built from the catalogue's mod rows.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AIChara;
using GameStandIn;

namespace Sideloader
{
    public class Sideloader
    {
        public static Dictionary<string, string> ZipArchives = Catalog.Rows.Where(r => r.Guid != null).Select(r => r.Guid).Distinct()
            .ToDictionary(g => g, g => Path.Combine(Directory.GetCurrentDirectory(), "mods", g + ".zipmod"));
    }
}

namespace Sideloader.AutoResolver
{
    public class ResolveInfo
    {
        public string GUID;
        public int Slot;
        public int LocalSlot;
        public ChaListDefine.CategoryNo CategoryNo;
        public int Category { get { return (int)CategoryNo; } }
    }

    public static class UniversalAutoResolver
    {
        public static List<ResolveInfo> LoadedResolutionInfo = Catalog.Rows.Where(r => r.Guid != null)
            .Select(r => new ResolveInfo { GUID = r.Guid, Slot = r.ModSlot, LocalSlot = r.Id, CategoryNo = (ChaListDefine.CategoryNo)r.Cat }).ToList();

        public static bool TryGetResolutionInfo(int slot, ChaListDefine.CategoryNo categoryNo, string guid, out ResolveInfo result)
        {
            result = LoadedResolutionInfo.FirstOrDefault(x => x.Slot == slot && x.CategoryNo == categoryNo && x.GUID == guid);
            return result != null;
        }

        public static ResolveInfo TryGetResolutionInfo(ChaListDefine.CategoryNo categoryNo, int localSlot)
        {
            return LoadedResolutionInfo.FirstOrDefault(x => x.LocalSlot == localSlot && x.CategoryNo == categoryNo);
        }
    }
}
