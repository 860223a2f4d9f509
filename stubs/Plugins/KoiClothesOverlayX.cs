// Stand-in for the KoiClothesOverlayX plug-in: the overlay controller on a character, holding one overlay texture per
// clothes id and putting it on the part's material when refreshed.
using System.Collections.Generic;
using AIChara;
using UnityEngine;

namespace KoiClothesOverlayX
{
    public enum OverlayBlendingMode { Normal, Multiply }

    public class ClothesTexData
    {
        public byte[] TextureBytes;
        public bool Override;
        public OverlayBlendingMode BlendingMode { get; set; }
    }

    public class KoiClothesOverlayController : MonoBehaviour
    {
        public readonly Dictionary<string, ClothesTexData> Overlays = new Dictionary<string, ClothesTexData>();
        public readonly Dictionary<string, Texture2D> Applied = new Dictionary<string, Texture2D>();

        public ClothesTexData GetOverlayTex(string clothesId, bool createMissing)
        {
            ClothesTexData d;
            if (!Overlays.TryGetValue(clothesId, out d) && createMissing) Overlays[clothesId] = d = new ClothesTexData();
            return d;
        }

        /// <summary>
        /// Only decodes the overlay bytes into a texture kept in Applied, without touching any
        /// renderer or material, and ignores Override and BlendingMode; the plug-in's own refresh
        /// redraws the clothing part.
        /// </summary>
        public void RefreshTexture(string clothesId)
        {
            ClothesTexData d;
            Texture2D tex = null;
            if (Overlays.TryGetValue(clothesId, out d) && d.TextureBytes != null && d.TextureBytes.Length > 0)
            {
                tex = new Texture2D(2, 2);
                tex.LoadImage(d.TextureBytes);
            }
            if (tex == null) Applied.Remove(clothesId);
            else Applied[clothesId] = tex;
        }
    }
}
