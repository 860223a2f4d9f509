// Stand-in for the DragAndDrop plug-in: files dropped on the game window arrive at OnFiles; a character card is loaded
// into the maker's character, a coordinate card is worn, anything else is logged and left alone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AIChara;
using CharaCustom;

namespace DragAndDrop
{
    public class DragAndDrop
    {
        public static readonly List<string> Received = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnFiles(List<string> aFiles)
        {
            foreach (string path in aFiles)
            {
                Received.Add(path);
                ChaControl cha = CustomBase.Instance != null ? CustomBase.Instance.chaCtrl : null;
                string what = "ignored";
                if (cha != null && cha.chaFile.LoadCharaFile(path, cha.sex, false, false)) { cha.Reload(); what = "character card loaded"; }
                else if (cha != null && cha.nowCoordinate.LoadFile(path)) { cha.AssignCoordinate(); cha.Reload(); what = "coordinate card worn"; }
                Console.WriteLine("[DragAndDrop] " + path + ": " + what);
            }
        }
    }
}
