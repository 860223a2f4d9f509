// Stand-in for the game's scene managers: Manager.Config graphics settings, Manager.BaseMap, SingletonInitializer<T>, the H scene light, CameraControl_Ver2, ADV.Commands.Base, Illusion.Extensions.
using System.Collections.Generic;
using UnityEngine;

public abstract class SingletonInitializer<T> : MonoBehaviour where T : SingletonInitializer<T>
{
    public static T instance { get; private set; }
    protected virtual void Awake() { if (instance == null) instance = (T)this; }
}

/// <summary>The maker's and the main game's orbit camera: a target, an orbit angle and a distance vector place the camera.</summary>
public class CameraControl_Ver2 : MonoBehaviour
{
    Vector3 target, angle, dir = new Vector3(0f, 0f, -3f);
    public Camera thisCamera { get; private set; }
    public Vector3 TargetPos { get => target; set { target = value; Place(); } }
    public Vector3 CameraAngle { get => angle; set { angle = value; Place(); } }
    public Vector3 CameraDir { get => dir; set { dir = value; Place(); } }
    public float CameraFov { get => thisCamera.fieldOfView; set => thisCamera.fieldOfView = value; }

    void Awake() { thisCamera = GetComponent<Camera>(); }
    void Place()
    {
        var rot = Quaternion.Euler(angle);
        transform.rotation = rot;
        transform.position = target + rot * dir;
    }
}

public class HScene : MonoBehaviour
{
    public class LightInfo
    {
        public Light light;
        public Light[] sublights;
        public GameObject objCharaLight;
    }
}

public class HSceneSprite : MonoBehaviour
{
    HScene.LightInfo infoMapLight;
}

namespace Manager
{
    public sealed class GraphicSystem
    {
        public Color BackColor = new Color(0.59f, 0.59f, 0.59f, 1f);
        public bool AmbientLight = true;
    }

    public sealed class Config
    {
        public static GraphicSystem GraphicData { get; } = new GraphicSystem();
    }

    public class BaseMap : SingletonInitializer<BaseMap>
    {
        internal readonly List<GameObject> envLightObjects = new List<GameObject>();
        public void EnvironmentLightObjectsVisible(bool visible)
        {
            foreach (var o in envLightObjects) if (o != null) o.SetActive(visible);
        }
    }
}

namespace ADV.Commands.Base
{
    public abstract class CommandBase { }
}

namespace Illusion.Extensions
{
    public static class ListExtensions { }
}
