// Stand-in for the game (assembly_valheim): the classes the plug-in reads and patches, each doing
// the plain game rule that a patch changes, so that the patch's effect shows. No rendering,
// physics or network: a piece is supported only where it rests on the ground (y <= 0.1), the
// console, centre messages and the HUD are lists a host can print, and a session is a ZNet
// object that a host makes (server or single-player, or a client with a server connection).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class Character : MonoBehaviour
{
    public bool m_dead, m_teleporting;
    public ZNetView m_nview => GetComponent<ZNetView>();
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
}

public class Player : Character
{
    public enum RequirementMode { CanBuild, IsKnown }
    public enum PlacementStatus { Valid, NoBuildZone, NotOnWood, Invalid }

    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;

    public long m_playerID = 1;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownMaterial = new HashSet<string>();
    public readonly Inventory m_inventory = new Inventory();
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Piece m_selectedPiece;
    /// <summary>Where the player aims to build, and the piece it aims at (null: the ground).</summary>
    public Vector3 m_placePoint;
    public Piece m_placeOn;
    public PlacementStatus m_placementStatus;
    public float m_lookYaw, m_lookPitch, m_walkSpeed = 4f, m_runSpeed = 7f;
    public int m_comfortLevel;
    public bool m_resting;

    public long GetPlayerID() => m_playerID;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public Piece GetSelectedPiece() => m_selectedPiece;
    public int GetComfortLevel() => m_comfortLevel;
    public bool IsResting() => m_resting;
    /// <summary>
    /// This stub always shows the text in the centre. The game's Message also takes the message
    /// type, an amount and an icon.
    /// </summary>
    public void Message(string text) => MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);

    public void AddStatusEffect(StatusEffect effect)
    {
        effect.m_character = this;
        m_statusEffects.Add(effect);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(Time.deltaTime);
            if (!effect.IsDone()) continue;
            effect.RemoveEffects();
            m_statusEffects.Remove(effect);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown)
            return piece.m_resources.All(r => m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        return piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        // This stub ignores qualityLevel and removes each requirement's m_amount. In the game, a
        // requirement's amount depends on the quality level.
        foreach (var r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost()
    {
        var piece = GetSelectedPiece();
        m_placementStatus = piece == null ? PlacementStatus.Invalid
            : Location.IsInsideNoBuildLocation(m_placePoint) ? PlacementStatus.NoBuildZone
            : piece.m_notOnWood && m_placeOn != null && m_placeOn.GetComponent<WearNTear>()?.m_materialType == WearNTear.MaterialType.Wood
                ? PlacementStatus.NotOnWood
            : PlacementStatus.Valid;
    }

    /// <summary>The build key: checks the ghost and the costs, then places the selected piece.</summary>
    public Piece TryPlacePiece()
    {
        UpdatePlacementGhost();
        var piece = GetSelectedPiece();
        if (m_placementStatus != PlacementStatus.Valid) { Message("$msg_invalidplacement " + m_placementStatus); return null; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message("$msg_missingrequirement"); return null; }
        return PlacePiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece PlacePiece(Piece piece)
    {
        var placed = UnityEngine.Object.Instantiate(piece.gameObject, m_placePoint).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        ConsumeResources(piece.m_resources, 0);
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece(Piece piece)
    {
        if (Location.IsInsideNoBuildLocation(piece.transform.position)) { Message("$msg_nobuildzone"); return false; }
        UnityEngine.Object.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>A hammer repair of one piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair(Piece piece)
    {
        var wear = piece.GetComponent<WearNTear>();
        return wear != null && wear.Repair();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // This stub moves the transform at once by walk or run speed times the frame time and
        // ignores the other inputs. The game only takes these controls in and moves the character
        // through its physics body later.
        transform.position += movedir * ((run ? m_runSpeed : m_walkSpeed) * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }
}

public class Inventory
{
    /// <summary>
    /// This stub counts items by name alone. The game's inventory holds item stacks in a grid of
    /// slots.
    /// </summary>
    readonly Dictionary<string, int> items = new Dictionary<string, int>();
    public int CountItems(string name) => items.TryGetValue(name, out var n) ? n : 0;
    public void AddItem(string name, int amount) => items[name] = CountItems(name) + amount;
    public void RemoveItem(string name, int amount) => items[name] = Math.Max(0, CountItems(name) - amount);
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_notOnWood;
    long m_creator;

    public ZNetView m_nview => GetComponent<ZNetView>();
    public long GetCreator() => m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => m_creator = uid;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public float m_health = 100f;
    float damage;

    public ZNetView m_nview => GetComponent<ZNetView>();
    public static List<WearNTear> GetAllInstances() => s_allInstances;

    void Awake() => s_allInstances.Add(this);
    void OnDestroy() => s_allInstances.Remove(this);
    void Update() => UpdateWear(Time.time);

    /// <summary>Wear from missing support: a piece off the ground breaks while m_noSupportWear is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_noSupportWear && transform.position.y > 0.1f) Destroy(gameObject);
    }

    public void Damage(float amount) => damage = Math.Min(m_health, damage + amount);
    public float GetHealthPercentage() => 1f - damage / m_health;

    public bool Repair()
    {
        if (damage <= 0f) return false;
        damage = 0f;
        return true;
    }
}

public class ZDO
{
    readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
    public bool m_localOwner = true;
    public bool IsOwner() => m_localOwner;
    public void Set(int hash, bool value) => bools[hash] = value;
    public bool GetBool(int hash, bool defaultValue = false) => bools.TryGetValue(hash, out var v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class World
{
    public long m_uid;
}

public class ZRpc
{
    public bool m_connected = true;
    public bool IsConnected() => m_connected;
}

/// <summary>The session: a server (or single-player world), or a client with its server's RPC.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public bool m_isServer = true;
    public ZRpc m_serverRPC;

    void Awake() => instance = this;
    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        m_world = null;
    }

    public bool IsServer() => m_isServer;
    public ZRpc GetServerRPC() => m_serverRPC;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class PieceTable
{
    public readonly List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public PieceTable m_buildPieces;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_all = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_all.Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

public class Smelter : MonoBehaviour { }

public class Fireplace : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    static readonly List<CraftingStation> s_all = new List<CraftingStation>();
    public string m_name = "$piece_workbench";
    public float m_rangeBuild = 20f;

    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_all.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.AddComponent<RectTransform>().sizeDelta = new Vector2(Screen.width, Screen.height);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    /// <summary>Every message shown, for the host to print.</summary>
    public static event Action<MessageType, string> Shown;

    void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fixAlignment = false) =>
        Shown?.Invoke(type, text);
}

/// <summary>The in-game console: typed lines run the command named by their first word.</summary>
public class Console : MonoBehaviour
{
    static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
    public static Console instance;
    public static event Action<string> Printed;
    public bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public static void AddCommand(string name, Action<string[]> run) => commands[name] = run;
    public void Print(string text) => Printed?.Invoke(text);

    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0], out var run)) run(words.Skip(1).ToArray());
        else Print("Unknown command " + words[0]);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}

public class StatusEffect
{
    public Character m_character;
    public float m_ttl, m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void RemoveEffects() { }
}

/// <summary>The wisp: a ball that floats by its character while the effect lasts.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballInstance;
    public Vector3 m_offset = new Vector3(0.5f, 2f, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ballInstance == null) m_ballInstance = new GameObject("demister_ball");
        m_ballInstance.transform.position = m_character.transform.position + m_offset;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RemoveEffects()
    {
        base.RemoveEffects();
        if (m_ballInstance != null) UnityEngine.Object.Destroy(m_ballInstance);
        m_ballInstance = null;
    }
}

/// <summary>The game's input by button name. SetButton and m_gamepad are how a host presses.</summary>
public static class ZInput
{
    static readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>();
    public static bool m_gamepad;

    static ZInput() => Engine.FrameEnded += down.Clear;

    public static bool GetButton(string name) => held.Contains(name);
    public static bool GetButtonDown(string name) => down.Contains(name);
    public static bool IsGamepadActive() => m_gamepad;

    public static void SetButton(string name, bool pressed)
    {
        if (!pressed) held.Remove(name);
        else if (held.Add(name)) down.Add(name);
    }
}

/// <summary>The game camera: behind the local player's head, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_yaw, m_pitch;

    void Awake() => instance = this;
    void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        m_yaw = player.m_lookYaw;
        m_pitch = player.m_lookPitch;
        transform.position = player.transform.position + new Vector3(0f, 2f, -3f);
    }
}
