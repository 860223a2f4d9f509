// Stand-in for the PushUpAI plug-in: the controller on a character with its Bra/Top settings and RecalculateBody.
using UnityEngine;

namespace PushUpAI
{
    public class ClothData
    {
        public bool EnablePushUp;
        public float Firmness = 0.5f, Lift = 0.5f, PushTogether = 0.5f, Squeeze = 0.5f, CenterNipples = 0.5f, Corset;
        public bool FlattenNipples, HideNipples, HideAccessories, CorsetHalf;
    }

    public class PushUpInfo
    {
        public ClothData Bra { get; } = new ClothData();
        public ClothData Top { get; } = new ClothData();
    }

    public class PushUpController : MonoBehaviour
    {
        public PushUpInfo Info { get; } = new PushUpInfo();
        public int Recalculated;

        public void RecalculateBody() { Recalculated++; }
    }
}
