// Stand-in for the MoreAccessories plug-in: while loaded (_self set), it keeps each character's accessory slots from
// 20 up (their file data, spawned objects and components); the character's ChangeAccessory works on these for slot >= 20.
using System.Collections.Generic;
using AIChara;
using UnityEngine;

namespace MoreAccessoriesAIS
{
    public class CharAdditionalData
    {
        public List<ChaFileAccessory.PartsInfo> parts = new List<ChaFileAccessory.PartsInfo>();
        public List<GameObject> objAccessory = new List<GameObject>();
        public List<CmpAccessory> cmpAccessory = new List<CmpAccessory>();
    }

    public class MoreAccessories : MonoBehaviour
    {
        public static MoreAccessories _self;
        readonly Dictionary<ChaControl, CharAdditionalData> _data = new Dictionary<ChaControl, CharAdditionalData>();

        void Awake() { _self = this; }

        void OnDestroy() { if (_self == this) _self = null; }

        public CharAdditionalData GetCharaData(ChaControl cha)
        {
            CharAdditionalData d;
            if (!_data.TryGetValue(cha, out d)) _data[cha] = d = new CharAdditionalData();
            return d;
        }
    }
}
