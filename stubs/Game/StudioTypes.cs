// Stand-in for the game's studio (namespace Studio): the Studio singleton with its scene objects, tree nodes and character object infos.
using System.Collections.Generic;
using AIChara;
using UnityEngine;

namespace Studio
{
    public abstract class ObjectCtrlInfo { }

    public class OCIChar : ObjectCtrlInfo
    {
        public ChaControl charInfo;
    }

    public class TreeNodeObject : MonoBehaviour { }

    public class TreeNodeCtrl : MonoBehaviour
    {
        public TreeNodeObject[] selectNodes { get; internal set; } = new TreeNodeObject[0];
    }

    public class Studio : Singleton<Studio>
    {
        public Dictionary<int, ObjectCtrlInfo> dicObjectCtrl = new Dictionary<int, ObjectCtrlInfo>();
        public Dictionary<TreeNodeObject, ObjectCtrlInfo> dicInfo = new Dictionary<TreeNodeObject, ObjectCtrlInfo>();
        public TreeNodeCtrl treeNodeCtrl { get; internal set; }
    }
}
