// Stand-in for the game's characters (Assembly-CSharp): the Character and its parts, the player
// lookup, items held in hand, status effects, balloons, local voice and the other avatar
// behaviours a character carries.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public enum BodypartType { Hand_R, Hand_L }

public class CharacterRefs
{
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterCustomization customization;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterRefs refs;
    private readonly Dictionary<BodypartType, Rigidbody> rigs = new Dictionary<BodypartType, Rigidbody>();

    private void Awake()
    {
        refs = new CharacterRefs
        {
            items = gameObject.GetComponent<CharacterItems>() ?? gameObject.AddComponent<CharacterItems>(),
            afflictions = gameObject.GetComponent<CharacterAfflictions>() ?? gameObject.AddComponent<CharacterAfflictions>(),
            customization = gameObject.GetComponent<CharacterCustomization>() ?? gameObject.AddComponent<CharacterCustomization>()
        };
    }

    /// <summary>
    /// Each body part's rigidbody is a child object made on first use.
    /// </summary>
    public Rigidbody GetBodypartRig(BodypartType part)
    {
        if (!rigs.TryGetValue(part, out var rig) || !rig)
        {
            rig = new GameObject(part.ToString()).AddComponent<Rigidbody>();
            rig.transform.parent = transform;
            rigs[part] = rig;
        }
        return rig;
    }
}

public class Player : MonoBehaviour
{
    public static Player localPlayer;
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters() => new List<Character>(Object.FindObjectsByType<Character>(FindObjectsSortMode.None));

    public static List<Player> GetAllPlayers() => new List<Player>(Object.FindObjectsByType<Player>(FindObjectsSortMode.None));
}

public class Item : MonoBehaviour
{
}

public class CharacterItems : MonoBehaviour
{
    public Item currentItem;
    internal FixedJoint rightHandJoint, leftHandJoint;

    public void SpawnItemInHand(string itemName) => AttachItem(new GameObject(itemName).AddComponent<Item>());

    /// <summary>
    /// The item is held by a joint on each hand, the right one first.
    /// </summary>
    public void AttachItem(Item item)
    {
        if (item == null) return;
        Character character = gameObject.GetComponent<Character>();
        currentItem = item;
        rightHandJoint = character.GetBodypartRig(BodypartType.Hand_R).gameObject.AddComponent<FixedJoint>();
        leftHandJoint = character.GetBodypartRig(BodypartType.Hand_L).gameObject.AddComponent<FixedJoint>();
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    internal readonly List<string> afflictions = new List<string>();
    internal readonly Dictionary<string, float> statuses = new Dictionary<string, float>();

    public void AddAffliction(string affliction) => afflictions.Add(affliction);

    public void AddStatus(string status, float amount)
    {
        statuses.TryGetValue(status, out float current);
        statuses[status] = current + amount;
    }
}

public class CharacterCustomization : MonoBehaviour
{
    public Color[] balloonColors = { Color.white };
}

public class Balloon : MonoBehaviour
{
    public Color color;

    public void SetColor(int colorIndex)
    {
        color = Character.localCharacter.refs.customization.balloonColors[colorIndex];
    }
}

/// <summary>
/// Gives the local character its starting item once the scene has run a frame.
/// </summary>
public class SpawnItemInHand : MonoBehaviour
{
    public string itemName = "";

    private IEnumerator Start()
    {
        yield return null;
        Character.localCharacter.refs.items.SpawnItemInHand(itemName);
    }
}

public class VoiceClientHandler : MonoBehaviour
{
    internal Player localVoice;

    public void LocalPlayerAssigned(Player player) { localVoice = player; }
}

public class CharacterMovement : MonoBehaviour { }
public class CharacterRagdoll : MonoBehaviour { }
public class CharacterAnimations : MonoBehaviour { }
public class CharacterBalloons : MonoBehaviour { }
public class CharacterInteractible : MonoBehaviour { }
public class PointPinger : MonoBehaviour { }
public class CharacterStats : MonoBehaviour { }
public class CharacterSyncer : MonoBehaviour { }
public class CharacterBackpackHandler : MonoBehaviour { }
public class CharacterCarrying : MonoBehaviour { }
public class CharacterClimbing : MonoBehaviour { }
public class CharacterGrabbing : MonoBehaviour { }
public class CharacterRopeHandling : MonoBehaviour { }
public class CharacterVineClimbing : MonoBehaviour { }
public class CharacterVoiceHandler : MonoBehaviour { }
public class CharacterHeatEmission : MonoBehaviour { }
