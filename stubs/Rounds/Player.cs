// Stand-in for ROUNDS (Assembly-CSharp): the player, its data, input and stats, the player list and the player prefab.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public GeneralInput input;
    public CharacterStatModifiers stats;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public Block block;
    public PlayerVelocity playerVel;
    public PlayerJump jump;
    public SilenceHandler silenceHandler;
    public PhotonView view;
    public Collider2D mainCol;
    public List<CardInfo> currentCards = new List<CardInfo>();

    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool isPlaying;
    public bool isStunned;
    public bool isSilenced;
    public Vector3 aimDirection = new Vector3(1f, 0f, 0f);

    public bool isGrounded;
    public bool isWallGrab;
    public float sinceGrounded;
    public float sinceJump = 1f;
    public float sinceWallGrab = 1f;
    public int jumps = 1;
    public int currentJumps = 1;

    private void Update()
    {
        float dt = TimeHandler.deltaTime;
        if (!isGrounded) sinceGrounded += dt;
        sinceJump += dt;
        sinceWallGrab += dt;
        if (input != null && ((Vector2)input.aimDirection).sqrMagnitude > 0.01f) aimDirection = input.aimDirection;
    }
}

// Per-frame input. The host stands in for the player's controller by setting the
// controller fields (move, aim, fireHeld, blockHeld, jumpHeld); Update turns them into
// the fields the game reads, all off while stunnedInput is set.
public class GeneralInput : MonoBehaviour
{
    public Vector2 move;
    public Vector2 aim;
    public bool fireHeld, blockHeld, jumpHeld;

    public Vector3 direction;
    public Vector3 aimDirection;
    public Vector3 lastAimDirection = new Vector3(1f, 0f, 0f);
    public bool shootWasPressed, shootIsPressed;
    public bool shieldWasPressed;
    public bool jumpWasPressed;
    public bool stunnedInput;

    private bool lastFire, lastBlock, lastJump;

    private void Update()
    {
        bool on = !stunnedInput;
        bool fire = on && fireHeld, block = on && blockHeld, jump = on && jumpHeld;
        shootWasPressed = fire && !lastFire;
        shootIsPressed = fire;
        shieldWasPressed = block && !lastBlock;
        jumpWasPressed = jump && !lastJump;
        lastFire = fire; lastBlock = block; lastJump = jump;
        direction = on ? (Vector3)Vector2.ClampMagnitude(move, 1f) : Vector3.zero;
        if (aim.sqrMagnitude > 0.0001f)
        {
            aimDirection = aim.normalized;
            lastAimDirection = aimDirection;
        }
    }
}

// On a player: the running totals. On a card: the template a pick applies (multipliers 1, additions 0).
public class CharacterStatModifiers : MonoBehaviour
{
    public float health = 1f;
    public float movementSpeed = 1f;
    public int numberOfJumps;
    public int respawns;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;

    public Player[] GetPlayersInTeam(int teamID) => players.FindAll(p => p != null && p.teamID == teamID).ToArray();
}

// The player prefab: builds a player as the game's prefab holds it and registers it.
public static class PlayerPrefab
{
    public const float Radius = 0.5f;

    public static Player Spawn(int playerID, int teamID, Vector2 position)
    {
        if (PlayerManager.instance == null) new GameObject("PlayerManager").AddComponent<PlayerManager>();
        var go = new GameObject("Player " + playerID);
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        CharacterData data = go.AddComponent<CharacterData>();
        Player player = go.AddComponent<Player>();
        player.playerID = playerID;
        player.teamID = teamID;
        player.data = data;
        data.player = player;
        data.view = view;
        data.input = go.AddComponent<GeneralInput>();
        data.stats = go.AddComponent<CharacterStatModifiers>();
        var col = go.AddComponent<CircleCollider2D>();
        col.radius = Radius;
        data.mainCol = col;
        data.playerVel = go.AddComponent<PlayerVelocity>();
        go.AddComponent<PlayerCollision>().Init(data, Radius);
        go.AddComponent<Gravity>().data = data;
        go.AddComponent<PlayerMovement>().data = data;
        data.jump = go.AddComponent<PlayerJump>();
        data.jump.data = data;
        data.healthHandler = go.AddComponent<HealthHandler>();
        data.healthHandler.data = data;
        data.block = go.AddComponent<Block>();
        data.block.data = data;
        data.silenceHandler = go.AddComponent<SilenceHandler>();
        data.silenceHandler.data = data;
        data.playerVel.data = data;

        var shoot = new GameObject("ShootPosition").transform;
        shoot.SetParent(go.transform, false);
        GunAmmo ammo = go.AddComponent<GunAmmo>();
        Gun gun = go.AddComponent<Gun>();
        gun.player = player;
        gun.shootPosition = shoot;
        gun.attackSpeed = 0.3f;
        gun.numberOfProjectiles = 1;
        gun.gunAmmo = ammo;
        ammo.gun = gun;
        data.weaponHandler = go.AddComponent<WeaponHandler>();
        data.weaponHandler.gun = gun;
        data.weaponHandler.data = data;

        data.isPlaying = true;
        PlayerManager.instance.players.Add(player);
        return player;
    }
}
