// Stand-in for ROUNDS (Assembly-CSharp): the map, camera, time scale, screen shake, map art and the map-object marker classes.
using UnityEngine;

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public MapWrapper currentMap;

    private void Awake() => instance = this;
}

public class MapWrapper
{
    public Map Map;
}

// The map root: its pieces are its children; allRigs lists their rigidbodies.
public class Map : MonoBehaviour
{
    public bool hasEntered;
    public Rigidbody2D[] allRigs = new Rigidbody2D[0];

    private void Start() => hasEntered = true;

    private void Update() => allRigs = GetComponentsInChildren<Rigidbody2D>();
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

// The game's time scale; deltaTime is the frame time under it.
public class TimeHandler : MonoBehaviour
{
    public static float timeScale = 1f;
    public static float deltaTime => Time.deltaTime * timeScale;
}

public class GamefeelManager : MonoBehaviour
{
    // Screen shake; there is no screen here.
    public static void GameFeel(Vector2 force) { }
}

public class ArtHandler : MonoBehaviour
{
    public static ArtHandler instance;
    public ArtInstance[] arts = new ArtInstance[0];

    private void Awake() => instance = this;
}

public class ArtInstance
{
    public ParticleSystem[] parts = new ParticleSystem[0];
}

public class CodeAnimation : MonoBehaviour { }
public class DamageBox : MonoBehaviour { }
public class MapObjet_Rope : MonoBehaviour { }
public class MoveSequence : MonoBehaviour { }
public class PhotonMapObject : MonoBehaviour { }
public class Rotate : MonoBehaviour { }
public class Saw : MonoBehaviour { }
public class SFPolygon : MonoBehaviour { }
